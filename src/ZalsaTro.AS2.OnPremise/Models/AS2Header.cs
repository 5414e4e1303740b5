/*
 * Defines AS2 and standard HTTP header names as compile-time constants, so code that builds or
 * reads AS2 messages uses one shared spelling for each header.
 */
namespace ZalsaTro.AS2.OnPremise.Models;

public static class AS2Header
{
    public const string AS2From = "AS2-From";
    public const string AS2To = "AS2-To";
    public const string AS2Version = "AS2-Version";
    public const string ContentType = "Content-Type";
    public const string Date = "Date";
    public const string MessageID = "Message-ID";
    public const string Subject = "Subject";
    public const string ReceiptDeliveryOption = "Receipt-Delivery-Option";
    public const string DispositionNotificationOptions = "Disposition-Notification-Options";

}
