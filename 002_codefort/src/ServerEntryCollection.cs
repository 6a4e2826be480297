/// <summary>
/// Servers Collection
/// </summary>
public sealed class ServerEntryCollection : System.Collections.ObjectModel.ObservableCollection<ServerEntry> { }
