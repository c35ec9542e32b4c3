using evvito.Database;
using evvito.Models;

namespace evvito.Services.NotificationMsgService;

/// <summary>The public surface of <see cref="NotificationMsgService"/> that its callers use.</summary>
public interface INotificationMsgService
{
    string GetNotificationMsg(DateTime now);
}
