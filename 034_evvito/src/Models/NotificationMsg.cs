/*
 * Holds the text of a notification message.
 */
using System.Text.Json.Serialization;

namespace evvito.Models;

public class NotificationMsg
{
    public string Msg { get; set; }
}
