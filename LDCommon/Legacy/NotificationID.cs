namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Notifications an 831C raises in its status ("notifID", low 24 bits); 0 is none.</summary>
    public enum NotificationID : uint
    {
        notifNone = 0,
        notifNoFileInfo = 1,
        notifFileOperationError = 2
    }
}
