/*
 * Declares the operations callers run against virtual machines: device and controller specs,
 * disks, power state, snapshots, tasks, and guest file and process handling. Most members take an
 * IVirtualMachine view as their target; a few instead look a view up by uuid, name or path, or
 * build specs with no view at all. Results come back as return values, except FindDiskDetails and
 * ConfigureDisks, which return theirs through out parameters. Every guest file, process and
 * environment member also takes a NamePasswordAuthentication, so callers need guest credentials
 * alongside the view.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using VMware.Interfaces.Contracts;
using VMware.Interfaces.Contracts.Generated;
using VMware.Interfaces.Models;

namespace VMware.Interfaces.Operations
{
    /// <summary>
    /// Contains Operations on virtual machines.
    /// </summary>
    public interface IVirtualMachineOperations
    {
        #region v2A

        List<VirtualDisk> GetDummyDiskInfo(IVirtualMachine mtView);
        /// <summary>
        /// The staleDummyDisks list has the same element type that GetDummyDiskInfo returns, so
        /// that result can be passed straight in here.
        /// </summary>
        void DeleteDummyDisk(IVirtualMachine mtView, List<VirtualDisk> staleDummyDisks);
        IVirtualMachine GetVmViewByInstanceUuid(string instanceUuid);
        VirtualDeviceConfigSpec NewSCSIControllerSpec(int busNumber, VirtualSCSISharing sharing, string controllerType, int controllerKey);
        VirtualDeviceConfigSpec NewSATAControllerSpec(int busNumber, string controllerType, int controllerKey);
        /// <summary>
        /// This overload and the next share a name but differ in input: this one takes a list of
        /// device-level specs, and the next takes one whole machine config spec.
        /// </summary>
        void ReconfigureVm(IVirtualMachine vm, List<VirtualDeviceConfigSpec> configSpecs);
        void ReconfigureVm(IVirtualMachine vm, VirtualMachineConfigSpec configSpec);
        void RemoveDummyDisk(IVirtualMachine mtView);
        void UpdateVmView(IVirtualMachine vmView);
        void PowerOn(IVirtualMachine vmView);
        /// <summary>
        /// force is optional and defaults to false, so callers that leave it out get the non-forced
        /// call.
        /// </summary>
        void PowerOff(IVirtualMachine vmView, TimeSpan expiryTime, bool force = false);
        void UpgradeVm(IVirtualMachine vmView);
        /// <summary>
        /// ideCount is an int, the same type and name that FindDiskDetails hands back through an
        /// out parameter.
        /// </summary>
        VirtualDeviceConfigSpec[] CreateCdRomDeviceSpec(int ideCount);
        void WaitForMachineBooted(string instanceUuid);
        void SetVmExtraConfigParam(IVirtualMachine vmView, string paramName, string paramValue);
        void AddSCSIControllersToVM(IVirtualMachine vmView);
        /// <summary>
        /// The method returns nothing directly. All five results come through out parameters, so
        /// callers must declare every one of them, even those they ignore.
        /// </summary>
        void FindDiskDetails(IVirtualMachine vmView, List<string> diskList, out int ideCount, out int floppyCount, out bool rdm, out string cluster, out List<DiskData> diskDataList);
        bool IsVmHavingDifferentControllerTypes(IVirtualMachine vmView);
        string GetVmScsiControllerName(IVirtualMachine vmView);
        IVirtualMachine GetVmViewByNameInDatacenter(string machineName, IDatacenter datacenterView);
        IVirtualMachine GetVmViewByVmPathNameInDatacenter(string vmPathName, IDatacenter datacenterView);
        bool CompareVmdk(List<DiskInfo> disksInfo, IVirtualMachine vmView, string drFolderPath, string vSanFolderPath);
        void UpdateVm(IVirtualMachine vmView, VmUpdateInfo sourceHost, bool isItvCenter, List<DistributedVirtualPortgroupInfoEx> dvPortGroupInfo);
        void RemoveDevices(IVirtualMachine vmView, bool usingExistingVm);
        /// <summary>
        /// cancellationToken defaults to default(CancellationToken), which is
        /// CancellationToken.None and never signals. The result is a managed object reference
        /// rather than a snapshot tree.
        /// </summary>
        IManagedObjectReference CreateSnapshot(IVirtualMachine vmView, string snapshotName, string description, bool memory, bool quiesce, CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// suppressPowerOn is optional and defaults to false.
        /// </summary>
        void RevertSnapshot(IVirtualMachine vmView, VirtualMachineSnapshotTree snapshot, bool suppressPowerOn = false);
        void RemoveSnapshot(IVirtualMachine vmView, VirtualMachineSnapshotTree snapshot, bool removeChildren, bool consolidate);
        List<VirtualMachineSnapshotTree> GetSnapshotInfo(IVirtualMachine vmView, string snapshotName);
        void MergeSnapShots(IVirtualMachine vmView);
        List<VirtualMachineSnapshotTree> EnumerateSnapshots(IVirtualMachine vmView);
        /// <summary>
        /// Returns an IManagedObjectReference, the same type GetTaskInfo accepts, so the reference
        /// can be handed to it.
        /// </summary>
        IManagedObjectReference ConsolidateVMDisksAsync(IVirtualMachine vmView);
        void RemoveUnprotectedDisks(List<DiskInfo> disksInfo, IVirtualMachine vmView);
        /// <summary>
        /// createdDisks is an out dictionary keyed by string, so callers must declare it before the
        /// call.
        /// </summary>
        void ConfigureDisks(VmConfigureDiskInfo sourceHost, IVirtualMachine vmView, IVirtualMachine mtView, bool isCluster, out Dictionary<string, CreatedDiskData> createdDisks);
        void AttachReplicaDisksToMasterTarget(CreatedVmInfo createdVmInfo, IVirtualMachine vmView, IVirtualMachine mtView);
        void CheckGuestOsFullName(IVirtualMachine vmView, string guestId);
        void OnOffMachine(IVirtualMachine vmView);
        void MakeDirectoryInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string directoryPath, bool createParentDirectories);
        /// <summary>
        /// The declaration spans two lines. fileSize is a long, and the method returns a string.
        /// </summary>
        string InitiateFileTransferToGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string guestFilePath,
            GuestFileAttributes fileAttributes, long fileSize, bool overwrite);
        FileTransferInformation InitiateFileTransferFromGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string guestFilePath);
        /// <summary>
        /// Returns a long. ListProcessesInGuest takes long values in an array and
        /// TerminateProcessInGuest takes a single long pid, so this result fits both.
        /// </summary>
        long StartProgramInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, GuestProgramSpec guestProgramSpec);
        void DeleteFileInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string filePath);
        /// <summary>
        /// The last parameter is spelled matchPatten.
        /// </summary>
        GuestListFileInfo ListFilesInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string filePath, int index, int maxResults, string matchPatten);
        string CreateTemporaryFileInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string prefix, string suffix, string directoryPath);
        IList<IVirtualMachine> GetVmViewsByProps();
        /// <summary>
        /// pids is an array, so several processes can be asked about in one call.
        /// </summary>
        ListProcessesInGuestResponse ListProcessesInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, long[] pids);
        void TerminateProcessInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, long pid);
        ReadEnvironmentVariableInGuestResponse ReadEnvironmentVariableInGuest(IVirtualMachine vmView, NamePasswordAuthentication guestAuth, string[] envVariables);
        TaskInfo GetTaskInfo(IManagedObjectReference taskMoRef);
        /// <summary>
        /// Takes a list of TaskInfoState values and returns TaskInfo entries, the same type
        /// GetTaskInfo returns for a single reference.
        /// </summary>
        List<TaskInfo> EnumerateTasks(IVirtualMachine vmView, List<TaskInfoState> taskStates);
        void UpdateDiskUuids(IVirtualMachine vmView, Dictionary<string, string> diskUuidMap);
        #endregion
    }
}
