// Stands in for the vSphere web-service proxy (Vim25Api): the port type, with each operation in
// the form the library calls it.

namespace Vim25Api
{
    /// <summary>
    /// Declares only the operations listed here; the vSphere VimPortType has many more, such as
    /// CloneVM_Task and MigrateVM_Task.
    /// </summary>
    public interface VimPortType
    {
        ServiceContent RetrieveServiceContent(ManagedObjectReference _this);

        UserSession Login(ManagedObjectReference _this, string userName, string password, string locale);

        RetrievePropertiesExResponse RetrievePropertiesEx(RetrievePropertiesExRequest request);

        RetrieveResult ContinueRetrievePropertiesEx(ManagedObjectReference _this, string token);

        CreateContainerViewResponse CreateContainerView(CreateContainerViewRequest request);

        ManagedObjectReference CreateCollectorForTasks(ManagedObjectReference _this, TaskFilterSpec filter);

        ReadNextTasksResponse ReadNextTasks(ReadNextTasksRequest request);

        void DestroyCollector(ManagedObjectReference _this);

        void SetTaskDescription(ManagedObjectReference _this, LocalizableMessage description);

        RetrieveEntityPermissionsResponse RetrieveEntityPermissions(RetrieveEntityPermissionsRequest request);

        HasPrivilegeOnEntityResponse HasPrivilegeOnEntity(HasPrivilegeOnEntityRequest request);

        PerfProviderSummary QueryPerfProviderSummary(ManagedObjectReference _this, ManagedObjectReference entity);

        QueryAvailablePerfMetricResponse QueryAvailablePerfMetric(QueryAvailablePerfMetricRequest request);

        QueryPerfResponse QueryPerf(QueryPerfRequest request);

        QueryPerfCounterByLevelResponse QueryPerfCounterByLevel(QueryPerfCounterByLevelRequest request);

        void DestroyChildren(ManagedObjectReference _this);

        ManagedObjectReference Destroy_Task(ManagedObjectReference _this);

        void Reload(ManagedObjectReference _this);

        ManagedObjectReference RegisterVM_Task(ManagedObjectReference _this, string path, string name, bool asTemplate, ManagedObjectReference pool, ManagedObjectReference host);

        void UnregisterVM(ManagedObjectReference _this);

        void MountToolsInstaller(ManagedObjectReference _this);

        ManagedObjectReference ReconfigVM_Task(ManagedObjectReference _this, VirtualMachineConfigSpec spec);

        ManagedObjectReference UpgradeVM_Task(ManagedObjectReference _this, string version);

        DiskChangeInfo QueryChangedDiskAreas(ManagedObjectReference _this, ManagedObjectReference snapshot, int deviceKey, long startOffset, string changeId);

        ManagedObjectReference CreateSnapshot_Task(ManagedObjectReference _this, string name, string description, bool memory, bool quiesce);

        ManagedObjectReference RevertToSnapshot_Task(ManagedObjectReference _this, ManagedObjectReference host, bool suppressPowerOn);

        ManagedObjectReference RemoveSnapshot_Task(ManagedObjectReference _this, bool removeChildren, bool consolidate);

        ManagedObjectReference RemoveAllSnapshots_Task(ManagedObjectReference _this, bool consolidate);

        ManagedObjectReference ConsolidateVMDisks_Task(ManagedObjectReference _this);

        void AnswerVM(ManagedObjectReference _this, string questionId, string answerChoice);

        ManagedObjectReference PowerOnVM_Task(ManagedObjectReference _this, ManagedObjectReference host);

        ManagedObjectReference PowerOffVM_Task(ManagedObjectReference _this);

        void ShutdownGuest(ManagedObjectReference _this);

        void SetVirtualDiskUuid(ManagedObjectReference _this, string name, ManagedObjectReference datacenter, string uuid);

        long StartProgramInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, GuestProgramSpec spec);

        ListProcessesInGuestResponse ListProcessesInGuest(ListProcessesInGuestRequest request);

        void TerminateProcessInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, long pid);

        ReadEnvironmentVariableInGuestResponse ReadEnvironmentVariableInGuest(ReadEnvironmentVariableInGuestRequest request);

        void MakeDirectoryInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string directoryPath, bool createParentDirectories);

        void DeleteFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath);

        GuestListFileInfo ListFilesInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string filePath, int index, int maxResults, string matchPattern);

        string CreateTemporaryFileInGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string prefix, string suffix, string directoryPath);

        string InitiateFileTransferToGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite);

        FileTransferInformation InitiateFileTransferFromGuest(ManagedObjectReference _this, ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath);
    }
}
