using System.Text.Json;
using System.Net.Http;

namespace AlreVik.Desktop.Services;

public enum ServerStatus { Online, Issues, Offline }
public enum PathType
{
    /// <summary>
    /// EmptyDirectory is value 0, the default for an unset PathType.
    /// </summary>
    EmptyDirectory,
    ParentDirectory,
    XSOClientDirectory,
    NestedInXSOClient,
    MultipleXSOClients,
    Invalid
}
