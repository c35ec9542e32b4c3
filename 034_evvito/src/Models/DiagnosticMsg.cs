/*
 * Represents a diagnostic message of the Info, Warning or Error kind that is compared by value:
 * Equals, GetHashCode and both operators look at the kind, id, name, description and the related
 * property ids in order.
 */
namespace evvito.Models;

public class DiagnosticMsg : IEquatable<DiagnosticMsg>
{
    public enum MsgType
    {
        Info,
        Warning,
        Error
    }

    public MsgType Type { get; protected set; }
    public int MsgId { get; protected set; }
    public string Name { get; protected set; }
    public string Description { get; protected set; }
    public Int64[] RelatedProperties { get; protected set; }

    public override bool Equals(object? obj)
    {
        return Equals(obj as DiagnosticMsg);
    }

    public bool Equals(DiagnosticMsg? other)
    {
        // A null array and an empty one count as different, because a null length never equals 0;
        // two null arrays count as equal.
        if (other == null
            || Type != other.Type
            || MsgId != other.MsgId
            || Name != other.Name
            || Description != other.Description
            || RelatedProperties?.Length != other.RelatedProperties?.Length)
        {
            return false;
        }

        if (RelatedProperties != null)
        {
            for (int i = 0; i < RelatedProperties.Length; ++i)
            {
                // The null-forgiving access holds because the lengths matched, so other's array is
                // non-null whenever this one is.
                if (RelatedProperties[i] != other.RelatedProperties![i])
                {
                    return false;
                }
            }
        }

        return true;
    }

    public override int GetHashCode()
    {
        int rc = HashCode.Combine(Type, MsgId, Name, Description);

        if (RelatedProperties != null)
        {
            // Each id is folded in order, so equal messages hash alike.
            foreach (Int64 prop in RelatedProperties)
            {
                rc = HashCode.Combine(rc, prop);
            }
        }

        return rc;
    }

    public string GetTypeString() => Type.ToString();

    /// <summary>
    /// The default comparer makes two nulls equal and one null unequal before calling Equals.
    /// </summary>
    public static bool operator ==(DiagnosticMsg? msg1, DiagnosticMsg? msg2) =>
        EqualityComparer<DiagnosticMsg?>.Default.Equals(msg1, msg2);

    public static bool operator !=(DiagnosticMsg? msg1, DiagnosticMsg? msg2) => !(msg1 == msg2);
}
