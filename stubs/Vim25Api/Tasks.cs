// Stands in for the vSphere web-service proxy (Vim25Api): the task data objects.
using System;

namespace Vim25Api
{
    public partial class TaskInfo
    {
        /// <summary>
        /// TaskInfo here has no progress, cancelable, cancelled or reason fields, which the vSphere
        /// TaskInfo carries.
        /// </summary>
        public string key;
        public ManagedObjectReference task;
        public string name;
        public string descriptionId;
        public ManagedObjectReference entity;
        public string entityName;
        public TaskInfoState state;
        public LocalizedMethodFault error;
        public object result;
        public LocalizableMessage description;
        public DateTime queueTime;
        public DateTime? startTime;
        public DateTime? completeTime;
    }

    public partial class TaskReason
    {
    }

    public partial class LocalizableMessage
    {
        public string key;
        public string message;
    }

    public partial class LocalizedMethodFault
    {
        public MethodFault fault;
        public string localizedMessage;
    }

    public partial class TaskFilterSpec
    {
        public TaskFilterSpecByEntity entity;
        public TaskInfoState[] state;
    }

    public partial class TaskFilterSpecByEntity
    {
        public ManagedObjectReference entity;
        public TaskFilterSpecRecursionOption recursion;
    }
}
