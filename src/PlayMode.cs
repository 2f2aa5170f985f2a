namespace MapMemory;

/// <summary>
/// The kind of session a map is played in. Its name is the mode written into a save, so each mode
/// keeps its own save of a map.
/// </summary>
internal enum PlayMode
{
    Solo,
    Fusion,
    Guest,
}
