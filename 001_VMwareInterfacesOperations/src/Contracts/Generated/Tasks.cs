// The contract mirrors of the Vim25Api types: the task data objects.
using System;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Contracts.Generated
{
    /// <summary>
    /// State decides what to read: Error holds the fault when State is Error, and Result is typed
    /// object and needs a cast after success; StartTime and CompleteTime are nullable, unlike
    /// QueueTime.
    /// </summary>
    public class TaskInfo
    {
        public string Key { get; set; }
        public IManagedObjectReference Task { get; set; }
        public string Name { get; set; }
        public string DescriptionId { get; set; }
        public IManagedObjectReference Entity { get; set; }
        public string EntityName { get; set; }
        public TaskInfoState State { get; set; }
        public LocalizedMethodFault Error { get; set; }
        public object Result { get; set; }
        public LocalizableMessage Description { get; set; }
        public DateTime QueueTime { get; set; }
        public DateTime? StartTime { get; set; }
        public DateTime? CompleteTime { get; set; }
    }

    public class TaskReason
    {
    }

    public class LocalizableMessage
    {
        public string Key { get; set; }
        public string Message { get; set; }
    }

    public class LocalizedMethodFault
    {
        public MethodFault Fault { get; set; }
        /// <summary>
        /// MethodFault has no members, so the readable reason is this text.
        /// </summary>
        public string LocalizedMessage { get; set; }
    }
}
