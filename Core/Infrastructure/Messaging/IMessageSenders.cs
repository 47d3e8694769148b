/*
 * Contracts for sending e-mail and SMS to a recipient named by user ID, e-mail address or phone
 * number.
 */
using System.Threading.Tasks;

namespace Oblatec.Core.Infrastructure.Messaging
{
    public interface IEmailSender
    {
        Task SendEmailAsync(string userIDOrEmail, string subject, string messageText);
    }

    public interface ISmsSender
    {
        Task SendSmsAsync(string userIDOrEmailOrPhone, string message);
    }
}
