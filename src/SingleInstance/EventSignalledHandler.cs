namespace SingleInstance {
    /// <summary>
    /// Called on the window's thread when another copy of the program signals the event.
    /// </summary>
    public delegate void EventSignalledHandler();
}
