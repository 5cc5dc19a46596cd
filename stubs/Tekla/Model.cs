// Stand-in for the host's model (Tekla Structures is not on these machines and is not rebuilt):
// one in-memory model shared by every Model handle, with only the members that the plug-in, its
// start and its tests call.
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public class ModelInfo
    {
        // The host sets the folder of the open model; here the start and the tests do.
        public string ModelPath { get; set; }
    }

    public class Model
    {
        static readonly Dictionary<int, ModelObject> objects = new Dictionary<int, ModelObject>();
        static readonly ModelInfo info = new ModelInfo();
        static readonly WorkPlaneHandler work_plane_handler = new WorkPlaneHandler();
        static int last_id;

        public ModelInfo GetInfo() => info;

        public WorkPlaneHandler GetWorkPlaneHandler() => work_plane_handler;

        public ModelObject SelectModelObject(Identifier id) => objects.TryGetValue(id.ID, out ModelObject kept) ? kept : null;

        public bool CommitChanges() => true;

        // What the host would show in its model views, in the order of insertion.
        public IEnumerable<ModelObject> GetAllObjects() => objects.Values.OrderBy(kept => kept.Identifier.ID).ToList();

        internal static void keep(ModelObject model_object)
        {
            model_object.Identifier = new Identifier(++last_id);
            objects[last_id] = model_object;
        }

        internal static bool is_kept(ModelObject model_object) => objects.TryGetValue(model_object.Identifier.ID, out ModelObject kept) && kept == model_object;

        internal static bool drop(ModelObject model_object) => is_kept(model_object) && objects.Remove(model_object.Identifier.ID);
    }

    public class WorkPlaneHandler
    {
        TransformationPlane current = new TransformationPlane();

        public TransformationPlane GetCurrentTransformationPlane() => current;

        public bool SetCurrentTransformationPlane(TransformationPlane plane)
        {
            current = plane;
            return true;
        }
    }

    public class TransformationPlane
    {
        public CoordinateSystem CoordinateSystem { get; }

        public TransformationPlane() : this(new CoordinateSystem()) { }
        public TransformationPlane(CoordinateSystem coordinate_system) { CoordinateSystem = coordinate_system; }
    }

    public abstract class ModelObject
    {
        readonly Dictionary<string, object> user_properties = new Dictionary<string, object>();
        readonly Dictionary<string, string> dynamic_properties = new Dictionary<string, string>();

        public Identifier Identifier { get; set; } = new Identifier();

        // The host places an object in the work plane that is current when it is inserted.
        public TransformationPlane InsertionPlane { get; private set; }

        public virtual bool Insert()
        {
            if (!has_references())
                return false;
            InsertionPlane = new Model().GetWorkPlaneHandler().GetCurrentTransformationPlane();
            Model.keep(this);
            return true;
        }

        public bool Modify() => Model.is_kept(this);

        public bool Delete() => Model.drop(this);

        // The host refuses an object whose parent or main object is missing.
        protected virtual bool has_references() => true;

        public bool SetUserProperty(string name, string value) => set_user_property(name, value);
        public bool SetUserProperty(string name, int value) => set_user_property(name, value);
        public bool SetUserProperty(string name, double value) => set_user_property(name, value);

        public bool GetUserProperty(string name, ref string value) => get_user_property(name, ref value);
        public bool GetUserProperty(string name, ref int value) => get_user_property(name, ref value);
        public bool GetUserProperty(string name, ref double value) => get_user_property(name, ref value);

        public bool SetDynamicStringProperty(string name, string value)
        {
            dynamic_properties[name] = value;
            return true;
        }

        public bool GetDynamicStringProperty(string name, ref string value) => dynamic_properties.TryGetValue(name, out value);

        // No report is computed here, so no report property is known.
        public bool GetReportProperty(string name, ref string value) => false;

        bool set_user_property(string name, object value)
        {
            user_properties[name] = value;
            return true;
        }

        bool get_user_property<T>(string name, ref T value)
        {
            if (!user_properties.TryGetValue(name, out object kept) || !(kept is T))
                return false;
            value = (T)kept;
            return true;
        }
    }

    public class Component : ModelObject
    {
    }

    public class Assembly
    {
        readonly Part main_part;

        internal Assembly(Part main_part) { this.main_part = main_part; }

        public Part GetMainPart() => main_part;

        public bool Add(Part part)
        {
            part.assembly = this;
            return true;
        }

        public bool Remove(Part part)
        {
            if (part.assembly != this || part == main_part)
                return false;
            part.assembly = new Assembly(part);
            return true;
        }

        public bool Modify() => Model.is_kept(main_part);
    }
}
