using System;

namespace ClassLibraryUniversal.Model
{
    /// <summary>
    /// A record of the back end's OData table tblAppAnnouncements, as Utility.ReadNewAnnouncements filters and reads it.
    /// </summary>
    public class tblAppAnnouncement
    {
        public int RecordID { get; set; }
        public DateTimeOffset Time { get; set; }
        public string ApplicationName { get; set; }
        public string ApplicationVersion { get; set; }
        public string Message { get; set; }
    }
}
