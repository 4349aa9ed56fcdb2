/*
 * Payload types for project events, each recording a changed value's old and new state.
 */
namespace Obratia.Stanza.Persistence;

public abstract class ProjectEventPayload
{
}

public class ProjectAssigneeChanged : ProjectEventPayload
{
    public UserSnapshot OldAssignee { get; set; }
    public UserSnapshot NewAssignee { get; set; }

    /// <summary>
    /// System.Text.Json deserializes these classes through their single public constructor,
    /// matching parameter names to properties case-insensitively, so the names must stay aligned.
    /// </summary>
    public ProjectAssigneeChanged(UserSnapshot oldAssignee, UserSnapshot newAssignee)
    {
        OldAssignee = oldAssignee;
        NewAssignee = newAssignee;
    }
}

public class ProjectStatusChanged : ProjectEventPayload
{
    public ProjectStatusSnapshot OldStatus { get; set; }
    public ProjectStatusSnapshot NewStatus { get; set; }

    public ProjectStatusChanged(ProjectStatusSnapshot oldStatus, ProjectStatusSnapshot newStatus)
    {
        OldStatus = oldStatus;
        NewStatus = newStatus;
    }
}

public class ProjectDueChanged : ProjectEventPayload
{
    /// <summary>
    /// Raw DateTime values, unlike the snapshot types used for assignee and status.
    /// </summary>
    public DateTime OldDue { get; set; }
    public DateTime NewDue { get; set; }

    public ProjectDueChanged(DateTime oldDue, DateTime newDue)
    {
        OldDue = oldDue;
        NewDue = newDue;
    }
}
