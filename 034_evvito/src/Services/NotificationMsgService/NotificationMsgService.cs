/*
 * Returns the notification text from the first NotificationMsg row, held in a static cache under
 * one key shared by all instances.
 */
using evvito.Database;
using evvito.Models;

namespace evvito.Services.NotificationMsgService;

public class NotificationMsgService : INotificationMsgService
{
    private static DbValueCache<string> _cache = new DbValueCache<string>();

    private EvviToContext _dbContext;

    public NotificationMsgService(EvviToContext dbContext)
    {
        _dbContext = dbContext;
    }

    public string GetNotificationMsg(DateTime now)
    {
        if (_cache.TryGetValue("notification", now, out var msg) is false)
        {
            var notificationMsg = _dbContext.NotificationMsg.FirstOrDefault();            
            // A missing row or a null Msg is cached as an empty string.
            msg = notificationMsg?.Msg ?? string.Empty;

            _cache.Add("notification", msg, now, 60);
        }
        return msg;
    }
}
