using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.ServiceModel;
using VMware.VSphere.Management.Common;
using Vim25Api;


namespace VMware.VSphere.Management.Operations
{
    internal static class VSphereUtilities
    {
        // Virtual machine tools status as a string.
        public static string ToXmlString(this VMware.Interfaces.Contracts.Generated.VirtualMachineToolsStatus toolsStatus)
        {
            // Values not covered below, including toolsOld's siblings added later, map to an empty
            // string rather than throwing.
            if (toolsStatus == VMware.Interfaces.Contracts.Generated.VirtualMachineToolsStatus.toolsOk)
            {
                return "OK";
            }
            if (toolsStatus == VMware.Interfaces.Contracts.Generated.VirtualMachineToolsStatus.toolsNotInstalled)
            {
                return "NotInstalled";
            }
            if (toolsStatus == VMware.Interfaces.Contracts.Generated.VirtualMachineToolsStatus.toolsNotRunning)
            {
                return "NotRunning";
            }
            if (toolsStatus == VMware.Interfaces.Contracts.Generated.VirtualMachineToolsStatus.toolsOld)
            {
                // The spelling "OutOfdate" is the exact text callers receive, so changing its case
                // changes the output.
                return "OutOfdate";
            }
            return string.Empty;
        }

        /// <summary>
        /// Method to retrieve properties.
        /// </summary>
        /// <param name="service"></param>
        /// <param name="serviceContent"></param>
        /// <param name="pfSpec"></param>
        /// <returns></returns>
        public static List<ObjectContent> RetrieveProperties(
            VimPortType service, ServiceContent serviceContent, PropertyFilterSpec pfSpec)
        {
            try
            {
                // The retrieval runs in pages: the first call returns a batch plus a token, and
                // each ContinueRetrievePropertiesEx call returns the next batch until the token is
                // null or empty.
                var vMwareObjectContents = new List<ObjectContent>();
                RetrieveResult retrieveResult = service.RetrievePropertiesEx(
                    new RetrievePropertiesExRequest(serviceContent.propertyCollector, new PropertyFilterSpec[] { pfSpec }, new RetrieveOptions()))
                    .returnval;

                // A page may carry a token but no objects, so objects are added only when present,
                // and the loop still follows the token.
                if (retrieveResult?.objects != null && retrieveResult.objects.Length > 0)
                {
                    vMwareObjectContents.AddRange(retrieveResult.objects);
                }

                var token = retrieveResult?.token;
                // With no token after the first call, the single result is already complete and no
                // continuation call is made.
                while (token != null && token.Length != 0)
                {
                    retrieveResult = service.ContinueRetrievePropertiesEx(serviceContent.propertyCollector, token);
                    token = retrieveResult?.token;
                    if (retrieveResult?.objects != null && retrieveResult.objects.Length > 0)
                    {
                        vMwareObjectContents.AddRange(retrieveResult.objects);
                    }
                }

                return vMwareObjectContents;
            }
            catch (FaultException fe) when (Helper.IsMethodFault(fe))
            {
                // Only faults that Helper.IsMethodFault recognises are wrapped in VimException;
                // other exceptions propagate unchanged.
                throw new VimException(fe);
            }
        }

        /// <summary>
        /// Encode the name, so that special chars are replaced with there matching escape characters.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <returns></returns>
        public static string EncodeNameSpecialChars(this string name)
        {
            // The "%" entry has to be applied first so the percent signs produced by later
            // entries, such as "/" becoming "%2f", are not encoded again; likewise "&" comes
            // before the entities that contain it. Example: "a/b" gives "a%2fb", and "50%" gives
            // "50%25".
            var encodeString = name;
            foreach (var mapEntry in specialCharsMap)
            {
                encodeString = encodeString.Replace(mapEntry.Key, mapEntry.Value);
            }

            return encodeString;
        }

        /// <summary>
        /// Method to Find contains ignoring the case still.
        /// </summary>
        /// <param name="source">Source string.</param>
        /// <param name="toCheck">String to check.</param>
        /// <param name="comp">Comparison type.</param>
        /// <returns></returns>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            // Unlike string.Contains, this takes a StringComparison, so a case-insensitive check
            // is possible; an empty toCheck returns true.
            return source.IndexOf(toCheck, comp) >= 0;
        }

        /// <summary>
        /// Method to Get view with specific properties.
        /// </summary>
        /// <param name="moRef"></param>
        /// <param name="properties"></param>
        /// <param name="service"></param>
        /// <param name="serviceContent"></param>
        /// <returns></returns>
        public static ObjectContent GetEntityViewByProperties(
            ManagedObjectReference moRef, string[] properties, VimPortType service, ServiceContent serviceContent)
        {
            // A null reference yields null instead of a server call.
            if (moRef == null)
            {
                return null;
            }

            var pfSpec = new PropertyFilterSpec()
            {
                propSet = new PropertySpec[]
                {
                    new PropertySpec()
                }
            };

            // Null or empty properties switch the spec to "all" so every property is returned;
            // otherwise only the listed paths are fetched.
            pfSpec.propSet[0].all = (properties == null || properties.Length == 0);
            // allSpecified must follow all, or the serializer omits the flag from the request.
            pfSpec.propSet[0].allSpecified = pfSpec.propSet[0].all;
            pfSpec.propSet[0].type = moRef.type;
            pfSpec.propSet[0].pathSet = properties;
            pfSpec.objectSet = new ObjectSpec[]
            {
                new ObjectSpec()
            };
            pfSpec.objectSet[0].obj = moRef;
            pfSpec.objectSet[0].skip = false;
            var entities = RetrieveProperties(service, serviceContent, pfSpec);
            // First throws InvalidOperationException when the server returns no object for the
            // reference.
            return entities.First();
        }

        /// <summary>
        /// Method to Retrieve all MoRef properties from server.
        /// </summary>
        /// <param name="moRef">Entity view reference Id.</param>
        /// <param name="service">Vim service.</param>
        /// <param name="serviceContent">Service content.</param>
        /// <returns></returns>
        public static ObjectContent GetEntityView(
            ManagedObjectReference moRef, VimPortType service, ServiceContent serviceContent)
        {
            return GetEntityViewByProperties(moRef, null, service, serviceContent);
        }

        /// <summary>
        /// Method to Perform search with given moref type for given entity.
        /// </summary>
        /// <param name="service">Vim service.</param>
        /// <param name="serviceContent">Service content.</param>
        /// <param name="moRefType">MoRef type.</param>
        /// <param name="moRefProperies">MoRef properties.</param>
        /// <returns></returns>
        public static List<ObjectContent> GetEntityViews(
            VimPortType service,
            ServiceContent serviceContent,
            string moRefType,
            string[] moRefProperies)
        {
            try
            {
                // The container view starts at the root folder and is recursive, so it covers
                // every entity of moRefType in the inventory.
                var view = service.CreateContainerView(new CreateContainerViewRequest(serviceContent.viewManager, serviceContent.rootFolder, new string[] { moRefType }, true)).returnval;
                var propertyFilterSpec = new PropertyFilterSpec();
                propertyFilterSpec.propSet = new PropertySpec[]
                {
                    new PropertySpec()
                };
                propertyFilterSpec.propSet[0].all = (moRefProperies == null || moRefProperies.Length == 0);
                propertyFilterSpec.propSet[0].allSpecified = propertyFilterSpec.propSet[0].all;
                propertyFilterSpec.propSet[0].type = moRefType;
                propertyFilterSpec.propSet[0].pathSet = moRefProperies;
                propertyFilterSpec.objectSet = new ObjectSpec[]
                {
                    new ObjectSpec()
                };
                // The traversal follows the view's "view" property so that the filter reaches the
                // contained entities instead of just the view object itself.
                var pTraversal = new TraversalSpec();
                pTraversal.name = "view";
                pTraversal.path = "view";
                pTraversal.skip = false;
                pTraversal.type = "ContainerView";
                propertyFilterSpec.objectSet[0].obj = view;
                propertyFilterSpec.objectSet[0].selectSet = new SelectionSpec[]
                {
                    pTraversal
                };
                var entities = RetrieveProperties(service, serviceContent, propertyFilterSpec);
                return entities;

            }
            catch (FaultException fe) when (VMware.VSphere.Management.Common.Helper.IsMethodFault(fe))
            {
                throw new VimException(fe);
            }
        }

        /// <summary>
        /// Method to Find out entities in given morf start point.
        /// </summary>
        /// <param name="service">Vim service.</param>
        /// <param name="serviceContent">Service content.</param>
        /// <param name="beginEntity">Begin entity moref.</param>
        /// <param name="morefType">Type of the entity.</param>
        /// <param name="morefProperies">MorefType properties.</param>
        /// <returns></returns>
        public static List<ObjectContent> FindEntityViews(
            VimPortType service,
            ServiceContent serviceContent,
            ManagedObjectReference beginEntity,
            string morefType,
            string[] morefProperies)
        {
            // all is false, so only morefProperies are fetched, and the search starts at
            // beginEntity and follows the traversal specs below.
            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec();
            propertyFilterSpec = GetSearchFilterSpec(
                beginEntity,
                new PropertySpec()
                {
                    all = false,
                    type = morefType,
                    pathSet = morefProperies
                }
                );
            var result = RetrieveProperties(service, serviceContent, propertyFilterSpec);
            return result;
        }

        /// <summary>
        /// Method to construct property filter spec for different managed objects.
        /// </summary>
        /// <param name="beginEntity">Begin entity moref.</param>
        /// <param name="propSpec">Properties spec.</param>
        /// <returns></returns>
        public static PropertyFilterSpec GetSearchFilterSpec(ManagedObjectReference beginEntity, PropertySpec propSpec)
        {
            var rpToRp = new TraversalSpec()
            {
                name = "resourcePoolTraversalSpec",
                type = "ResourcePool",
                path = "resourcePool",
                skip = false
            };
            // A SelectionSpec that carries only a name refers to the TraversalSpec of that name
            // elsewhere in the same filter, which is how the resource pool walk recurses into
            // nested pools.
            var spec = new SelectionSpec()
            {
                name = "resourcePoolTraversalSpec"//name corresponds to the rp to rp traversal spec itself.Recursion
            };
            rpToRp.selectSet = new SelectionSpec[2];
            rpToRp.selectSet[0] = spec;
            rpToRp.selectSet[1] = new SelectionSpec()
            {
                name = "resourcePoolVmTraversalSpec" //name of the selection spec for rp to vm
            };

            TraversalSpec rpToVm = new TraversalSpec()
            {
                name = "resourcePoolVmTraversalSpec",
                type = "ResourcePool",
                path = "vm",
                skip = false
            };

            TraversalSpec crToRp = new TraversalSpec()
            {
                name = "computeResourceRpTraversalSpec",
                type = "ComputeResource",
                path = "resourcePool",
                skip = false
            };
            var x = new SelectionSpec()
            {
                name = "resourcePoolTraversalSpec"
            };
            crToRp.selectSet = new SelectionSpec[2];
            crToRp.selectSet[0] = x;
            crToRp.selectSet[1] = new SelectionSpec()
            {
                name = "resourcePoolVmTraversalSpec"
            };

            TraversalSpec crToH = new TraversalSpec()
            {
                name = "computeResourceHostTraversalSpec",
                type = "ComputeResource",
                path = "host",
                skip = false
            };
            TraversalSpec dcTovm = new TraversalSpec()
            {
                name = "datacenterVmTraversalSpec",
                type = "Datacenter",
                path = "vmFolder",
                skip = false
            };
            var num = new SelectionSpec()
            {
                name = "folderTraversalSpec"
            };
            dcTovm.selectSet = new SelectionSpec[1] { num };
            TraversalSpec HToVm = new TraversalSpec()
            {
                name = "datacenterHostTraversalSpec",
                type = "Datacenter",
                path = "hostFolder",
                skip = false
            };
            var num2 = new SelectionSpec()
            {
                name = "folderTraversalSpec"
            };
            HToVm.selectSet = new SelectionSpec[] { num2 };
            TraversalSpec adhotoVm = new TraversalSpec()
            {
                name = "hostVmTraversalSpec",
                type = "HostSystem",
                path = "vm",
                skip = false
            };
            var num3 = new SelectionSpec()
            {
                name = "folderTraversalSpec"
            };
            adhotoVm.selectSet = new SelectionSpec[1] { num3 };
            TraversalSpec dcTods = new TraversalSpec()
            {
                name = "datacenterDatastoreTraversalSpec",
                type = "Datacenter",
                path = "datastoreFolder",
                skip = false
            };
            var num4 = new SelectionSpec()
            {
                name = "folderTraversalSpec"
            };
            dcTods.selectSet = new SelectionSpec[1] { num4 };
            TraversalSpec apTonet = new TraversalSpec()
            {
                name = "datacenterNetworkTraversalSpec",
                type = "Datacenter",
                path = "networkFolder",
                skip = false
            };
            var num5 = new SelectionSpec()
            {
                name = "folderTraversalSpec"
            };
            apTonet.selectSet = new SelectionSpec[1] { num5 };
            // The folder spec is the hub: from any folder it recurses into child folders and hands
            // off to the datacenter, compute resource, host and resource pool specs, so every name
            // listed must match a TraversalSpec that is included in the objectSet below.
            TraversalSpec folderTypeTraversalSpec = new TraversalSpec()
            {
                name = "folderTraversalSpec",
                type = "Folder",
                path = "childEntity",
                skip = false
            };
            SelectionSpec num6 = new SelectionSpec
            {
                name = "folderTraversalSpec"
            };
            var ss = new[]
            {
                num6,
                new SelectionSpec(){name="datacenterHostTraversalSpec"},
                new SelectionSpec(){name="datacenterVmTraversalSpec"},
                new SelectionSpec(){name="computeResourceRpTraversalSpec"},
                new SelectionSpec(){name="computeResourceHostTraversalSpec"},
                new SelectionSpec(){name="hostVmTraversalSpec"},
                new SelectionSpec(){name="resourcePoolVmTraversalSpec"}
            };
            folderTypeTraversalSpec.selectSet = new System.Collections.Generic.List<SelectionSpec>(ss) { new SelectionSpec() { name = "datacenterDatastoreTraversalSpec" }, new SelectionSpec() { name = "datacenterNetworkTraversalSpec" } }.ToArray();

            PropertyFilterSpec propertyFilterSpec = new PropertyFilterSpec()
            {
                propSet = new PropertySpec[]
                {
                    propSpec
                }
            };
            propertyFilterSpec.objectSet = new ObjectSpec[1]
            {
                new ObjectSpec()
                {
                    // The starting object is beginEntity itself, and skip is false, so its own
                    // properties are returned if its type matches propSpec.type.
                    obj=beginEntity,
                    skip=false,
                    selectSet = new System.Collections.Generic.List<SelectionSpec>(new SelectionSpec[] { folderTypeTraversalSpec, dcTovm, HToVm, crToH, crToRp, rpToRp, adhotoVm, rpToVm })
                    {
                        dcTods,
                        apTonet
                    }.ToArray()
                }
            };
            return propertyFilterSpec;
        }

        /// <summary>
        /// Method to Convert securestring to string incompatibility.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string SecureStringToString(SecureString value)
        {
            var valuePtr = IntPtr.Zero;
            try
            {
                // SecureStringToBSTR throws ArgumentNullException on a null value, and in that
                // case valuePtr stays zero and nothing is freed.
                valuePtr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(value);
                return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(valuePtr);
            }
            finally
            {
                // The unmanaged BSTR copy is freed even when the conversion throws.
                if (valuePtr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.FreeBSTR(valuePtr);
                }
            }
        }

        /// <summary>
        /// Method to retrieve all tasks from vCenter.
        /// </summary>
        /// <param name="service">API object of VimPortType.</param>
        /// <param name="serviceContent">API object of ServiceContent.</param>
        /// <param name="entityMoRef">API object of ManagedObjectReference of entity whose tasks is to enumerate.</param>
        /// <param name="taskStates">List of TaskInfoState whose status is to be enumerated. This can be either empty, then we eats as All or can contain any status.</param>
        /// <param name="enumerateRecursively">Recursively retrieve tasks for this entity and all children defined entities.</param>
        /// <returns></returns>
        public static List<TaskInfo> EnumerateTasks(VimPortType service, ServiceContent serviceContent, ManagedObjectReference entityMoRef, List<VMware.Interfaces.Contracts.Generated.TaskInfoState> taskStates, bool enumerateRecursively = false)
        {
            var tasks = new List<TaskInfo>();
            // Instantiate a Task Filter specification object.
            var taskFilterSpec = GetTaskFilterSpec(service, serviceContent, entityMoRef, taskStates, enumerateRecursively ? TaskFilterSpecRecursionOption.all : TaskFilterSpecRecursionOption.self);

            ManagedObjectReference taskCollectorRef = null;
            try
            {
                // Create a task collector.
                
                taskCollectorRef = service.CreateCollectorForTasks(serviceContent.taskManager, taskFilterSpec);
                // ReadNextTasks returns at most NumberOfTasksToRead tasks per call, and the loop
                // stops at the first empty page, which comes back as no array.
                TaskInfo[] recentTaskInfos = new TaskInfo[0];
                do
                {
                    // Enumerate the task according to the specified psage size.
                    recentTaskInfos = service.ReadNextTasks(new ReadNextTasksRequest(taskCollectorRef, VSphereUtilities.NumberOfTasksToRead)).returnval ?? new TaskInfo[0];
                    tasks.AddRange(recentTaskInfos.ToList());

                } while (recentTaskInfos.Length != 0);

                // retrun all tasks of the entity.
                return tasks;
            }
            catch (FaultException fe) when (Helper.IsMethodFault(fe))
            {
                throw new VimException(fe);
            }
            finally
            {
                // The collector is a server object of the session; it is destroyed once read.
                if (taskCollectorRef != null)
                {
                    service.DestroyCollector(taskCollectorRef);
                }
            }
        }

        public static bool TryGetTaskInfo(ManagedObjectReference taskMoRef, VimPortType service, ServiceContent serviceContent, out TaskInfo taskInfo)
        {
            // The cast throws if the "info" property holds something other than a TaskInfo; a
            // missing property or a null moRef makes the method return false.
            taskInfo = (TaskInfo)GetDynamicProperty(taskMoRef, "info", service, serviceContent);
            return taskInfo != null;
        }

        /// <summary>
        /// Only the value of the first returned property is read, which matches the single path
        /// requested; the result is null when the reference is null or no properties come back.
        /// </summary>
        internal static object GetDynamicProperty(ManagedObjectReference mor, string propertyName, VimPortType service, ServiceContent serviceContent)
        {
            var proxy = GetEntityViewByProperties(mor, new string[] { propertyName }, service, serviceContent);
            object ret = null;
            if (proxy != null)
            {
                var propSet = proxy.propSet;
                if (propSet != null)
                {
                    ret = propSet[0].val;
                }
            }
            return ret;
        }

        /// <summary>
        /// Get Task filter spec to enumerate all the tasks.
        /// </summary>
        /// <param name="service">API object of VimPortType.</param>
        /// <param name="serviceContent">API object of ServiceContent.</param>
        /// <param name="filterEntityMoRef">API object of ManagedObjectReferenc of the entity whose tasks to enumerate.</param>
        /// <param name="taskStates">List of TaskInfoState wuose task is to enumerate. These can either be empty, if all tasks are to be enumerated, or can contain only part of the state that is required to enumerate. Eg. Only Running tasks.</param>
        /// <param name="recursionOption">TaskFilterSpecRecursionOption to enumerate. These state can be either self, children (only one level down Or all.) </param>
        /// <returns>API object of Task filter spec.</returns>
        internal static TaskFilterSpec GetTaskFilterSpec(VimPortType service, ServiceContent serviceContent, ManagedObjectReference filterEntityMoRef, List<VMware.Interfaces.Contracts.Generated.TaskInfoState> taskStates, TaskFilterSpecRecursionOption recursionOption)
        {
            // taskStates must not be null; an empty list yields an empty state array. Each state
            // is converted to the Vim25 enum through AutoMapper.
            var taskFilterSpec = new TaskFilterSpec()
            {
                entity = new TaskFilterSpecByEntity()
                {
                    entity = filterEntityMoRef,
                    recursion = recursionOption
                },
                state = taskStates.ConvertAll(t => VMwareAutoMapperProfile.Mapper.Map<TaskInfoState>(t)).ToArray()
            };

            return taskFilterSpec;
        }

        private static Dictionary<string, string> specialCharsMap = new Dictionary<string, string>()
            {
                { "%", "%25" },
                { "&", "&amp;" },
                { "/", "%2f" },
                { @"\", "%5c" },
                { "<", "&lt;" },
                { ">", "&gt;" },
                { @"""", "&quot;" },
                { "(", @"\(" },
                { ")", @"\)" },
                { "$", @"\$" },
                { "^", @"\^" }
            };

        /// <summary>
        /// Page size for ReadNextTasks; for example, 120 tasks take the calls 50, 50, 20 and a
        /// final empty one.
        /// </summary>
        private const int NumberOfTasksToRead = 50; // Used to page tasks in chunks
    }
}
