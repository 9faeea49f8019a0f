// In-memory stand-in for a vCenter server (a server that commands other machines, not rebuilt),
// for the library's example and tests. This file: the property collector (object specs, traversal
// specs with named selection specs, type filter, "all" and dotted paths, paging with a token) and
// the container views.
namespace Vim25Api
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public partial class InMemoryVCenter
    {
        private readonly Dictionary<string, List<ObjectContent>> pages = new Dictionary<string, List<ObjectContent>>();

        public RetrievePropertiesExResponse RetrievePropertiesEx(RetrievePropertiesExRequest request)
        {
            CheckCollector(request._this);
            var found = (request.specSet ?? new PropertyFilterSpec[0]).SelectMany(Collect).ToList();
            // Pages here are always PageSize objects long and nothing reads a maxObjects limit
            // from the request, whereas the vSphere property collector takes
            // RetrieveOptions.maxObjects from the caller.
            return new RetrievePropertiesExResponse { returnval = Page(found) };
        }

        public RetrieveResult ContinueRetrievePropertiesEx(ManagedObjectReference _this, string token)
        {
            CheckCollector(_this);
            if (token == null || !pages.TryGetValue(token, out var rest))
            {
                throw Fault(new InvalidArgument { invalidProperty = "token" }, $"A specified parameter was not correct: token '{token}'");
            }

            pages.Remove(token);
            return Page(rest);
        }

        public CreateContainerViewResponse CreateContainerView(CreateContainerViewRequest request)
        {
            Get(request._this);
            var container = Get(request.container);
            var types = request.type ?? new string[0];
            var recursive = request.recursive;
            var view = Manager("ContainerView", "session[" + (session?.key ?? "anonymous") + "]view-" + ++seq);
            view.Props = () => P(
                "container", container.Ref,
                "type", types,
                "recursive", recursive,
                "view", Refs((recursive ? container.Descendants() : container.Children).Where(e => types.Length == 0 || types.Any(t => IsA(e, t)))));
            return new CreateContainerViewResponse { returnval = view.Ref };
        }

        private void CheckCollector(ManagedObjectReference r)
        {
            if (Get(r) != propertyCollector)
            {
                throw Fault(new InvalidArgument { invalidProperty = "_this" }, "Not a property collector");
            }
        }

        private RetrieveResult Page(List<ObjectContent> all)
        {
            if (all.Count == 0)
            {
                return null;
            }

            string token = null;
            if (all.Count > PageSize)
            {
                token = "token-" + ++seq;
                pages[token] = all.Skip(PageSize).ToList();
            }

            return new RetrieveResult { objects = all.Take(PageSize).ToArray(), token = token };
        }

        /// <summary>Walks the object set of one filter spec, then reads the asked properties of each object found.</summary>
        private IEnumerable<ObjectContent> Collect(PropertyFilterSpec spec)
        {
            var found = new List<Entity>();
            foreach (var os in spec.objectSet ?? new ObjectSpec[0])
            {
                var named = new Dictionary<string, TraversalSpec>();
                Gather(os.selectSet, named);
                Walk(Get(os.obj), os.skip, os.selectSet, named, found, new HashSet<Tuple<Entity, TraversalSpec>>());
            }

            var propSpecs = spec.propSet ?? new PropertySpec[0];
            return found.Distinct().Select(e => Content(e, propSpecs)).Where(c => c != null).ToList();
        }

        /// <summary>Records every named traversal spec, so that a selection spec can name it.</summary>
        private static void Gather(SelectionSpec[] set, Dictionary<string, TraversalSpec> named)
        {
            foreach (var ts in (set ?? new SelectionSpec[0]).OfType<TraversalSpec>())
            {
                if (ts.name == null || !named.ContainsKey(ts.name))
                {
                    if (ts.name != null)
                    {
                        named[ts.name] = ts;
                    }

                    Gather(ts.selectSet, named);
                }
            }
        }

        private void Walk(Entity e, bool skip, SelectionSpec[] set, Dictionary<string, TraversalSpec> named, List<Entity> found, HashSet<Tuple<Entity, TraversalSpec>> done)
        {
            if (!skip)
            {
                found.Add(e);
            }

            foreach (var sel in set ?? new SelectionSpec[0])
            {
                var ts = sel as TraversalSpec;
                if (ts == null && (sel?.name == null || !named.TryGetValue(sel.name, out ts)))
                {
                    throw Fault(new InvalidArgument { invalidProperty = "selectSet" }, $"A specified parameter was not correct: selection spec '{sel?.name}' names no traversal spec");
                }

                if (!IsA(e, ts.type) || !done.Add(Tuple.Create(e, ts)))
                {
                    continue;
                }

                foreach (var r in AsRefs(Resolve(e, ts.path, e.AllProps())))
                {
                    if (objects.TryGetValue(r.Value, out var target))
                    {
                        Walk(target, ts.skip, ts.selectSet, named, found, done);
                    }
                }
            }
        }

        private ObjectContent Content(Entity e, PropertySpec[] specs)
        {
            var matching = specs.Where(s => IsA(e, s.type)).ToList();
            if (matching.Count == 0)
            {
                return null;
            }

            var props = e.AllProps();
            var paths = matching.Any(s => s.all) ? props.Keys.ToList() : matching.SelectMany(s => s.pathSet ?? new string[0]).Distinct().ToList();
            var set = paths.Select(p => new DynamicProperty { name = p, val = Clone(Resolve(e, p, props)) }).Where(d => d.val != null).ToArray();
            return new ObjectContent { obj = Clone(e.Ref), propSet = set.Length == 0 ? null : set };
        }

        /// <summary>The value of a property path such as "config.hardware.device"; null when a part of it is unset.</summary>
        private static object Resolve(Entity e, string path, Dictionary<string, object> props)
        {
            var parts = (path ?? string.Empty).Split('.');
            if (!props.TryGetValue(parts[0], out var value))
            {
                throw InvalidProperty(e, path);
            }

            for (int i = 1; i < parts.Length && value != null; i++)
            {
                var t = value.GetType();
                var field = t.GetField(parts[i], BindingFlags.Public | BindingFlags.Instance);
                var prop = field == null ? t.GetProperty(parts[i], BindingFlags.Public | BindingFlags.Instance) : null;
                if (field == null && prop == null)
                {
                    throw InvalidProperty(e, path);
                }

                value = field != null ? field.GetValue(value) : prop.GetValue(value);
            }

            return value;
        }

        private static Exception InvalidProperty(Entity e, string path)
        {
            return Fault(new InvalidProperty { name = path }, $"{e.Ref.type} has no property '{path}'");
        }

        private static IEnumerable<ManagedObjectReference> AsRefs(object value)
        {
            return value is ManagedObjectReference r ? new[] { r } : value as IEnumerable<ManagedObjectReference> ?? new ManagedObjectReference[0];
        }

        /// <summary>
        /// Only exact types match, plus ManagedEntity for any entity and ResourcePool for a
        /// VirtualApp; the vSphere property collector also matches every other subtype, so in this
        /// stub a spec for ComputeResource does not reach a ClusterComputeResource, for example.
        /// </summary>
        private static bool IsA(Entity e, string type) => e.Ref.type == type || (type == "ManagedEntity" && e.IsEntity) || (type == "ResourcePool" && e.Ref.type == "VirtualApp");

        /// <summary>A deep copy of a data object, as the server would serialize it: the caller never holds the inventory's own objects.</summary>
        internal static T Clone<T>(T value) => (T)CloneObject(value);

        private static object CloneObject(object v)
        {
            if (v == null || v is string || v.GetType().IsValueType)
            {
                return v;
            }

            if (v is Array a)
            {
                var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    copy.SetValue(CloneObject(a.GetValue(i)), i);
                }

                return copy;
            }

            var t = v.GetType();
            var c = Activator.CreateInstance(t);
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                f.SetValue(c, CloneObject(f.GetValue(v)));
            }

            foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                p.SetValue(c, CloneObject(p.GetValue(v)));
            }

            return c;
        }
    }
}
