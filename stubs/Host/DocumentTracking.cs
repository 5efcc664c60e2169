// Stand-in for the host's document and application-status tracking contracts: the host asks the
// registered retrievers for the document in the active window and the status providers for its status.
using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The active window the host asks about.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public int? ProcessId { get; set; }

        public string WindowTitle { get; set; }

        public IntPtr WindowHandle { get; set; }

        /// <summary>The major part of the program's product version, when known.</summary>
        public int? ProductMajorPart { get; set; }
    }

    /// <summary>The running process the host asks a status provider about.</summary>
    public class ActiveProcess
    {
        public string ProcessName { get; set; }

        public int ProcessId { get; set; }
    }

    /// <summary>A document found in a window: its group, its name and its type.</summary>
    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        public string DocumentType { get; set; }

        public string Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        /// <summary>The document in the window, or null when there is none or the window is not the retriever's.</summary>
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    /// <summary>How the host keeps a document it got from a retriever.</summary>
    public enum DocumentCacheOption
    {
        None,
        KeepEvenAfterDocumentClose,
        DocumentList,
        PerProcessId,
        ByTlwHandle,
        CacheWindowHandleChange
    }

    public interface IApplicationStatusProvider
    {
        /// <summary>The process's status, or null when the provider knows none.</summary>
        ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    /// <summary>A document kept for the window it was found in.</summary>
    public class DocumentCache
    {
        /// <summary>How long a kept document stands in for asking again: about one poll of the host.</summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(2);

        private readonly ApplicationInfo application;
        private readonly DateTime created = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            this.application = application;
            Document = document;
        }

        public DocumentInfo Document { get; }

        public bool IsUpToDate() => DateTime.UtcNow - created <= MaxAge;

        /// <summary>True for the same process and window title as the document was found in.</summary>
        public bool IsMatch(ApplicationInfo other) =>
            string.Equals(other.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && other.ProcessId == application.ProcessId
            && other.WindowTitle == application.WindowTitle;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        /// <summary>The host asks the retrievers in ascending call order.</summary>
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>A retriever that answers only for its own process.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            return CheckForProcess(application) ? GetDocumentInfo(application) : null;
        }

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Normal,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Normal,
        High
    }

    /// <summary>The host asks the providers of higher priority first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}
