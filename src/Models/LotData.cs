/*
 * Holds a name and id that must be set at creation, plus a player count that starts at zero.
 */
namespace AlreVik.Desktop.Models;

public class LotData
{
    public required string Name { get; set; }
    public required string Id { get; set; }
    public int PlayerCount { get; set; }
}
