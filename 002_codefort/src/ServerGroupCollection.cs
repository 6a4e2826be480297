using System.Collections.ObjectModel;

/// <summary>
/// Server Groups Collection
/// </summary>
public sealed class ServerGroupCollection : ObservableCollection<ServerGroup>
{
    /// <summary>
    /// Observable, so bound lists update when groups are added or removed.
    /// </summary>
    public ServerGroupCollection()
    {
    }
}
