namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// The outlook calendar Folder
    /// </summary>
    public class OutlookCalendarFolder
    {
        /// <summary>
        /// The folder name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The folder Id
        /// </summary>
        public string Id { get; set; }
    }
}
