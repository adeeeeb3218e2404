namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Set while the user drags a grid splitter beside a chart, so the charts' mouse handlers
    /// ignore the mouse until the drag ends.
    /// </summary>
    public static class SplitterDragging
    {
        public static bool InProgress { get; set; }
    }
}
