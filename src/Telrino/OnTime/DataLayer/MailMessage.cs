/*
 * Plain email fields that Mail copies into a System.Net.Mail message when sending.
 */
namespace Telrino.OnTime.DataLayer
{
    public class MailMessage
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
