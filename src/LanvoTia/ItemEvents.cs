namespace LanvoTia
{
    /// <summary>
    /// Flags that the host's calls raise and the device work loop consumes.
    /// </summary>
    internal class ItemEvents
    {
        public bool _onChangeEvent = false;
        public bool _onAddChildEvent = false;
        public bool _onRemoveChildEvent = false;
        public bool _archiveCmd = false;
        public bool _archiveAsyncCmd = false;
        public int _archiveNotReadyCnt = 0;
        public int _archiveAsyncNotReadyCnt = 0;
    }
}
