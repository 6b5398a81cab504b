namespace LFSBuddy {
    /// <summary>
    /// Both are read as plain numbers, not as states to match.
    /// </summary>
    internal enum paramBuddy {
        // Internal constant used to delay data save.
        delayedSave = 120,
        // Max splits
        maxSplit = 3
    }
}
