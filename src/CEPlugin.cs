/*
 * A Tekla Structures plugin whose Run reads a JSON description of model objects from a named
 * shared memory buffer and builds them in the model. It creates beams, polybeams, contour plates,
 * bolt groups, welds, fittings, cut planes and boolean cuts inside the component's own coordinate
 * system. It then reports the outcome through a second shared buffer and named events. The static
 * constructor finds the running TeklaStructures process folder and hooks assembly resolution so
 * the Tekla and support assemblies load from there. Each create_* helper turns one JSON item into
 * an inserted object and stores it in a map keyed by the item's ID. Later items, dynamic
 * properties and assembly edits look up their objects in that map, so the order of items matters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Plugins;

namespace CEPlugin
{
    [Plugin("Lanrenix ETRY Plugin")]
    [PluginUserInterface("CEPlugin.CEPluginWindow")]
    public class CEPlugin : PluginBase
    {
        /// <summary>
        /// Names of the two shared memory buffers. Both are opened with OpenExisting, so another
        /// process must already have created them. CE_BUFFER_OUT is read for the item JSON.
        /// CE_BUFFER_IN receives this component's ID when the plugin asks for data or reports a
        /// result.
        /// </summary>
        const string CE_BUFFER_IN = "CE_BUFFER_IN";
        const string CE_BUFFER_OUT = "CE_BUFFER_OUT";

        readonly StructuresData data;
        /// <summary>
        /// Connection to the open model. Run calls Initialize on it before any other use, and every
        /// create_* helper inserts through it implicitly.
        /// </summary>
        readonly Model model = new Model();


        const string TS_PROCESS_NAME = "TeklaStructures";
        /// <summary>
        /// Candidate folders for assembly_resolve, searched in this order. The array is filled by
        /// initialize_tekla_structures only when a TeklaStructures process is found.
        /// </summary>
        static string[] ts_directories;
        /// <summary>
        /// Name prefixes, not full names: assembly_resolve matches with StartsWith, so "Tekla" also
        /// covers Tekla.Structures.Model, Tekla.Structures.Plugins and the like.
        /// </summary>
        static string[] ts_assemblies = new[]
        {
            "Tekla",
            "DotNetKit",
            "Trimble",
            "System.Runtime.CompilerServices.Unsafe",
            "System.Memory",
            "System.Buffers"
        };


        /// <summary>
        /// Runs once, before the type is first used. The folders are found before the handler is
        /// registered, so the handler has paths to search as soon as it can be called.
        /// </summary>
        static CEPlugin()
        {
            initialize_tekla_structures();

            AppDomain.CurrentDomain.AssemblyResolve += assembly_resolve;
        }
        /// <summary>
        /// Resolves only assemblies whose requested name starts with one of the ts_assemblies
        /// prefixes. It takes the simple name before the first comma: for example
        /// "Tekla.Structures.Model, Version=…, Culture=neutral" gives "Tekla.Structures.Model". It
        /// then loads the first "&lt;folder&gt;\Tekla.Structures.Model.dll" that exists across
        /// ts_directories. It returns null when nothing matches or no file is found, which leaves
        /// the load to fail normally.
        /// </summary>
        static System.Reflection.Assembly assembly_resolve(object sender, ResolveEventArgs args)
        {
            // Satellite resource lookups are declined at once, so they never search the Tekla
            // folders.
            if (args.Name.Contains(".resources, "))
                return null;
            if (ts_assemblies.Any(assembly_name => args.Name.StartsWith(assembly_name)))
            {
                string[] splitedAssemblyName = args.Name.Split(',');
                System.Reflection.Assembly assemblyResult = null;
                foreach (string directory in ts_directories)
                {
                    string filePath = $"{directory}\\{splitedAssemblyName[0]}.dll";
                    if (File.Exists(filePath))
                    {
                        assemblyResult = System.Reflection.Assembly.LoadFile(filePath);
                        // The first folder holding the file wins, so a copy in the main folder
                        // shadows one in plugins, dialogs or Common.
                        break;
                    }
                }
                return assemblyResult;
            }
            return null;
        }
        static void initialize_tekla_structures()
        {
            Process[] processes = Process.GetProcessesByName(TS_PROCESS_NAME);
            // If several TeklaStructures processes run, only the first one returned is used. If
            // none runs, ts_directories stays unset.
            Process process = processes.FirstOrDefault();
            if (process != null)
            {
                ProcessModule process_module = process.MainModule;
                // Strips the executable name from its full path and keeps the trailing separator.
                // For example "C:\TS\bin\TeklaStructures.exe" minus "TeklaStructures.exe" gives
                // "C:\TS\bin\", which is why the subfolders below are appended without a
                // separator.
                string process_directory = process_module.FileName.Replace(process_module.ModuleName, "");
                ts_directories = new string[] { process_directory, $"{process_directory}plugins", $"{process_directory}dialogs", $"{process_directory}applications\\Tekla\\Common" };
            }
        }

        public CEPlugin(StructuresData data)
        {
            this.data = data;
        }

        /// <summary>
        /// Declares no input definitions, so the plugin asks the user to pick nothing.
        /// </summary>
        public override List<InputDefinition> DefineInput()
        {
            List<InputDefinition> input = new List<InputDefinition>
            {
            };

            return input;
        }

        /// <summary>
        /// Entry point for each run of the component. It returns true while still waiting for data,
        /// the result of create_items once data is present, and false when any exception escapes,
        /// including a missing buffer or event.
        /// </summary>
        public override bool Run(List<InputDefinition> input)
        {
            try
            {
                model.Initialize();
                // The logger target is set from the model path only once; later runs in the same
                // process reuse it.
                if (!CEPluginLogger.Current.IsInitialized)
                    CEPluginLogger.Current.InitializeTarget(model.GetInfo().ModelPath);


                // Starts empty so that when GetData produces no text the run falls through to the
                // waiting branch below.
                string items_string = string.Empty;
                using (MemoryMappedFile memory_map = MemoryMappedFile.OpenExisting(CE_BUFFER_OUT))
                {
                    using (MemoryMappedViewAccessor accessor = memory_map.CreateViewAccessor())
                    {
                        // When no data can be read, request_changing sends this component's ID and
                        // signals the request event. The run then shows the waiting prompt and
                        // returns true.
                        if (!accessor.GetData(out items_string))
                            request_changing();
                    }
                }

                if (!string.IsNullOrEmpty(items_string))
                {
                    bool result = false;

                    // A build that returns false still leaves in the model whatever was inserted
                    // and committed. Only the event chosen and the prompt differ.
                    if (create_items(items_string, input))
                    {
                        notify_on_changed(true);
                        Operation.DisplayPrompt($"Компонент ID{Identifier.ID} перестроен.");
                        result = true;
                    }
                    else
                    {
                        notify_on_changed(false);
                        Operation.DisplayPrompt($"Компонент ID{Identifier.ID} перестроен с ошибкой.");
                    }

                    // The change time is stamped after both outcomes, and after the notification
                    // has been sent.
                    write_changing_time();

                    return result;
                }
                else
                {
                    Operation.DisplayPrompt($"Ожидание данных для компонента ID{Identifier.ID}.");
                    return true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
                return false;
            }
        }

        /// <summary>
        /// Builds every item of the JSON in the component plane and commits. result starts true and
        /// is ANDed with each helper's return, so one failed item makes the whole build report
        /// failure while the other items are still created.
        /// </summary>
        bool create_items(string items_string, List<InputDefinition> input_items)
        {
            bool result = true;
            // ID 0 is mapped to null in advance, so a lookup of 0 (for example a boolean part's
            // Father) yields null instead of throwing KeyNotFoundException.
            Dictionary<int, ModelObject> objects = new Dictionary<int, ModelObject> { { 0, null } };

            // Picked input objects are registered under their model Identifier IDs, sharing the
            // key space with the JSON item IDs. A JSON item with the same ID replaces the input
            // entry when it is inserted.
            foreach (var item in input_items)
            {
                switch (item.GetInputType())
                {
                    case InputDefinition.InputTypeEnum.INPUT_1_OBJECT:
                    {
                        if (item.GetInput() is Identifier id_in_1)
                            objects[id_in_1.ID] = model.SelectModelObject(id_in_1);
                        break;
                    }
                    case InputDefinition.InputTypeEnum.INPUT_N_OBJECTS:
                    {
                        foreach (var input_object in (System.Collections.ArrayList)item.GetInput())
                        {
                            if (input_object is Identifier id_in)
                                objects[id_in.ID] = model.SelectModelObject(id_in);
                        }
                        break;
                    }
                }
            }

            // The top-level JSON is read through these members: ComponentCoordinateSystem,
            // CoordinateSystemDisplacement, Items, CreateAxes, DynamicProperties and
            // AssemblyParts.
            dynamic items_dynamic = Newtonsoft.Json.JsonConvert.DeserializeObject(items_string);

            CoordinateSystem cs = new CoordinateSystem();
            cs.Deserialize((Newtonsoft.Json.Linq.JObject)items_dynamic.ComponentCoordinateSystem);

            WorkPlaneHandler work_plane_handler = model.GetWorkPlaneHandler();
            // The user's current plane is saved here and restored just before CommitChanges.
            // Everything in between, including the axes, is created in the plane built from cs.
            TransformationPlane current_plane = work_plane_handler.GetCurrentTransformationPlane();
            work_plane_handler.SetCurrentTransformationPlane(new TransformationPlane());
            work_plane_handler.SetCurrentTransformationPlane(new TransformationPlane(cs));

            // Added to the coordinates of every displaced item. For example, with a displacement
            // of (100, 0, 0) a beam from (0,0,0) to (500,0,0) is inserted from (100,0,0) to
            // (600,0,0). Plain welds receive no displacement.
            Vector displacement_vector = new Vector();
            displacement_vector.Deserialize((Newtonsoft.Json.Linq.JObject)items_dynamic.CoordinateSystemDisplacement);
            // Each helper catches its own errors. An exception raised here, such as from a bad
            // Type cast, stops the remaining items. It is logged, and the axes, properties,
            // assembly changes and commit still run.
            try
            {
                foreach (dynamic item in items_dynamic.Items)
                {
                    // An item whose Type matches no case is skipped without changing result.
                    switch ((string)item.Type)
                    {
                        case "BEAM":
                            // At this point the map holds only input objects and items created
                            // earlier in the list, so an item may refer only to those.
                            result &= create_beam((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects, false, out _);
                            break;
                        case "POLY_BEAM":
                            result &= create_polybeam((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects, false, out _);
                            break;
                        case "CONTOUR_PLATE":
                            result &= create_plate((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects, false, out _);
                            break;
                        case "BOLT_ARRAY":
                            result &= create_bolt_array((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                        case "BOLT_XY_LIST":
                            result &= create_bolt_xy_list((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                        case "WELD":
                            result &= create_weld((Newtonsoft.Json.Linq.JObject)item, objects);
                            break;
                        case "POLYGON_WELD":
                            result &= create_polygon_weld((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                        case "FITTING":
                            result &= create_fitting((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                        case "CUT_PLANE":
                            result &= create_cut_plane((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                        case "BOOLEAN_PART":
                            result &= create_boolean_part((Newtonsoft.Json.Linq.JObject)item, displacement_vector, objects);
                            break;
                    }
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }
            // Optional orientation marker: three round bars of diameter axis_diameter and length
            // 100 from the plane origin along local X, Y and Z. They are inserted unchecked and
            // are not added to objects or counted in result.
            if (((Newtonsoft.Json.Linq.JObject)items_dynamic).Value<bool>("CreateAxes"))
            {
                int axis_diameter = 20;
                Beam beamXaxis = new Beam(Beam.BeamTypeEnum.BEAM)
                {
                    StartPoint = new Point(),
                    EndPoint = new Point(100, 0, 0)
                };
                beamXaxis.Profile.ProfileString = $"D{axis_diameter}";
                beamXaxis.Position.Depth = Position.DepthEnum.MIDDLE;
                beamXaxis.Position.Plane = Position.PlaneEnum.MIDDLE;
                beamXaxis.Name = "Ось X";
                beamXaxis.Class = "2";
                beamXaxis.Insert();
                Beam beamYaxis = new Beam(Beam.BeamTypeEnum.BEAM)
                {
                    StartPoint = new Point(),
                    EndPoint = new Point(0, 100, 0)
                };
                beamYaxis.Profile.ProfileString = $"D{axis_diameter}";
                beamYaxis.Position.Depth = Position.DepthEnum.MIDDLE;
                beamYaxis.Position.Plane = Position.PlaneEnum.MIDDLE;
                beamYaxis.Name = "Ось Y";
                beamYaxis.Class = "3";
                beamYaxis.Insert();
                Beam beamZaxis = new Beam(Beam.BeamTypeEnum.BEAM)
                {
                    StartPoint = new Point(),
                    EndPoint = new Point(0, 0, 100)
                };
                beamZaxis.Profile.ProfileString = $"D{axis_diameter}";
                beamZaxis.Position.Depth = Position.DepthEnum.MIDDLE;
                beamZaxis.Position.Plane = Position.PlaneEnum.MIDDLE;
                beamZaxis.Name = "Ось Z";
                beamZaxis.Class = "4";
                beamZaxis.Insert();
            }

            // These run after all items exist so that their ObjectId and PartId references can be
            // found in objects. Assembly changes come after the properties are set.
            set_dynamic_properties(items_dynamic.DynamicProperties, objects);
            add_parts_to_assembly(items_dynamic, objects);


            work_plane_handler.SetCurrentTransformationPlane(current_plane);
            model.CommitChanges();

            return result;
        }

        /// <summary>
        /// Deserializes one beam, shifts both ends by the displacement and inserts it. It returns
        /// true only when Insert succeeds. With as_boolean_operative_part set, the short
        /// Deserialize overload is used and phase, user attributes and identifiers are skipped. The
        /// out beam stays set even when Insert fails and is nulled only on an exception.
        /// </summary>
        bool create_beam(Newtonsoft.Json.Linq.JObject beam_data, Vector displacement, Dictionary<int, ModelObject> objects, bool as_boolean_operative_part, out Beam beam)
        {
            bool result = false;

            try
            {
                int object_id = beam_data.Value<int>("ID");
                beam = new Beam();
                Dictionary<string, string> attributes_string = null;
                Dictionary<string, int?> attributes_int = null;
                Dictionary<string, double?> attributes_double = null;
                Phase phase = null;
                string component_identifier = null;
                string item_identifier = null;
                string instance_identifier = null;
                if (!as_boolean_operative_part)
                    beam.Deserialize(beam_data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
                else
                    beam.Deserialize(beam_data);

                // The shift is applied before Insert, so the stored geometry already includes it.
                beam.StartPoint.X += displacement.X;
                beam.StartPoint.Y += displacement.Y;
                beam.StartPoint.Z += displacement.Z;

                beam.EndPoint.X += displacement.X;
                beam.EndPoint.Y += displacement.Y;
                beam.EndPoint.Z += displacement.Z;


                if (beam.Insert())
                {
                    // Registered under the JSON ID, not the model ID, so later items reference it
                    // by that ID.
                    objects[object_id] = beam;

                    if (!as_boolean_operative_part)
                        set_other_properties(beam, phase, attributes_string, attributes_int, attributes_double, component_identifier, item_identifier, instance_identifier);

                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
                beam = null;
            }

            return result;
        }

        /// <summary>
        /// Same pattern as create_beam for a contour plate. The displacement is added to each
        /// contour point, and points that are not ContourPoint instances are left unshifted.
        /// </summary>
        bool create_plate(Newtonsoft.Json.Linq.JObject plate_data, Vector displacement, Dictionary<int, ModelObject> objects, bool as_boolean_operative_part, out ContourPlate plate)
        {
            bool result = false;

            try
            {
                int object_id = plate_data.Value<int>("ID");
                plate = new ContourPlate();
                Dictionary<string, string> attributes_string = null;
                Dictionary<string, int?> attributes_int = null;
                Dictionary<string, double?> attributes_double = null;
                Phase phase = null;
                string component_identifier = null;
                string item_identifier = null;
                string instance_identifier = null;
                if (!as_boolean_operative_part)
                    plate.Deserialize(plate_data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
                else
                    plate.Deserialize(plate_data);

                foreach (var point in plate.Contour.ContourPoints)
                {
                    if (point is ContourPoint contour_point)
                    {
                        contour_point.X += displacement.X;
                        contour_point.Y += displacement.Y;
                        contour_point.Z += displacement.Z;
                    }
                }

                if (plate.Insert())
                {
                    objects[object_id] = plate;

                    if (!as_boolean_operative_part)
                        set_other_properties(plate, phase, attributes_string, attributes_int, attributes_double, component_identifier, item_identifier, instance_identifier);

                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
                plate = null;
            }

            return result;
        }

        /// <summary>
        /// Same pattern as create_plate for a polybeam, whose shape is also a contour of points.
        /// </summary>
        bool create_polybeam(Newtonsoft.Json.Linq.JObject beam_data, Vector displacement, Dictionary<int, ModelObject> objects, bool as_boolean_operative_part, out PolyBeam beam)
        {
            bool result = false;

            try
            {
                int object_id = beam_data.Value<int>("ID");
                beam = new PolyBeam();
                Dictionary<string, string> attributes_string = null;
                Dictionary<string, int?> attributes_int = null;
                Dictionary<string, double?> attributes_double = null;
                Phase phase = null;
                string component_identifier = null;
                string item_identifier = null;
                string instance_identifier = null;
                if (!as_boolean_operative_part)
                    beam.Deserialize(beam_data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
                else
                    beam.Deserialize(beam_data);
                
                foreach (var point in beam.Contour.ContourPoints)
                {
                    if (point is ContourPoint contour_point)
                    {
                        contour_point.X += displacement.X;
                        contour_point.Y += displacement.Y;
                        contour_point.Z += displacement.Z;
                    }
                }

                if (beam.Insert())
                {
                    objects[object_id] = beam;

                    if (!as_boolean_operative_part)
                        set_other_properties(beam, phase, attributes_string, attributes_int, attributes_double, component_identifier, item_identifier, instance_identifier);

                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
                beam = null;
            }

            return result;
        }

        /// <summary>
        /// Deserializes a bolt array with access to objects and receives its user attribute maps.
        /// It shifts both positions and inserts the array. User properties are set only after a
        /// successful Insert; bolt groups get no phase or identifiers.
        /// </summary>
        bool create_bolt_array(Newtonsoft.Json.Linq.JObject bolt_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = bolt_data.Value<int>("ID");
                BoltArray bolt = new BoltArray();
                bolt.Deserialize(bolt_data, objects, out Dictionary<string, string> attributes_string, out Dictionary<string, int?> attributes_int, out Dictionary<string, double?> attributes_double);

                bolt.FirstPosition.X += displacement.X;
                bolt.FirstPosition.Y += displacement.Y;
                bolt.FirstPosition.Z += displacement.Z;

                bolt.SecondPosition.X += displacement.X;
                bolt.SecondPosition.Y += displacement.Y;
                bolt.SecondPosition.Z += displacement.Z;

                if (bolt.Insert())
                {
                    objects[object_id] = bolt;
                    set_other_properties(bolt, attributes_string, attributes_int, attributes_double);
                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Same flow as create_bolt_array for a BoltXYList.
        /// </summary>
        bool create_bolt_xy_list(Newtonsoft.Json.Linq.JObject bolt_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = bolt_data.Value<int>("ID");
                BoltXYList bolt = new BoltXYList();
                bolt.Deserialize(bolt_data, objects, out Dictionary<string, string> attributes_string, out Dictionary<string, int?> attributes_int, out Dictionary<string, double?> attributes_double);

                bolt.FirstPosition.X += displacement.X;
                bolt.FirstPosition.Y += displacement.Y;
                bolt.FirstPosition.Z += displacement.Z;

                bolt.SecondPosition.X += displacement.X;
                bolt.SecondPosition.Y += displacement.Y;
                bolt.SecondPosition.Z += displacement.Z;

                if (bolt.Insert())
                {
                    objects[object_id] = bolt;
                    set_other_properties(bolt, attributes_string, attributes_int, attributes_double);
                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Deserializes and inserts a weld with access to objects. Unlike the other helpers, it
        /// applies no displacement.
        /// </summary>
        bool create_weld(Newtonsoft.Json.Linq.JObject weld_data, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = weld_data.Value<int>("ID");
                Weld weld = new Weld();
                weld.Deserialize(weld_data, objects);

                if (weld.Insert())
                {
                    objects[object_id] = weld;
                    string error_list = null;
                    // After Insert the weld's WELD_ERRORLIST report property is read. When it
                    // holds any text, the weld is modified once. result is true either way.
                    weld.GetReportProperty("WELD_ERRORLIST", ref error_list);
                    if (!string.IsNullOrEmpty(error_list))
                        weld.Modify();

                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Shifts every polygon point by the displacement and inserts the weld. A successful insert
        /// is always followed by one Modify.
        /// </summary>
        bool create_polygon_weld(Newtonsoft.Json.Linq.JObject weld_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = weld_data.Value<int>("ID");
                PolygonWeld weld = new PolygonWeld();
                weld.Deserialize(weld_data, objects);
                
                foreach (var point in weld.Polygon.Points)
                {
                    if (point is Tekla.Structures.Geometry3d.Point geometry_point)
                    {
                        geometry_point.X += displacement.X;
                        geometry_point.Y += displacement.Y;
                        geometry_point.Z += displacement.Z;
                    }
                }

                if (weld.Insert())
                {
                    objects[object_id] = weld;
                    weld.Modify();
                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Only the plane origin is shifted. The plane's axis vectors are directions and do not
        /// change under a translation.
        /// </summary>
        bool create_fitting(Newtonsoft.Json.Linq.JObject fitting_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = fitting_data.Value<int>("ID");
                Fitting fitting = new Fitting();
                fitting.Deserialize(fitting_data, objects);
                fitting.Plane.Origin.X += displacement.X;
                fitting.Plane.Origin.Y += displacement.Y;
                fitting.Plane.Origin.Z += displacement.Z;

                if (fitting.Insert())
                {
                    objects[object_id] = fitting;
                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Same as create_fitting, for a cut plane.
        /// </summary>
        bool create_cut_plane(Newtonsoft.Json.Linq.JObject cut_plane_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = cut_plane_data.Value<int>("ID");
                CutPlane cut = new CutPlane();
                cut.Deserialize(cut_plane_data, objects);
                cut.Plane.Origin.X += displacement.X;
                cut.Plane.Origin.Y += displacement.Y;
                cut.Plane.Origin.Z += displacement.Z;

                if (cut.Insert())
                {
                    objects[object_id] = cut;
                    result = true;
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Builds a boolean cut: Father comes from objects by JSON ID, and the operative part is
        /// created by a create_* helper in operative mode. A Father ID absent from objects throws
        /// KeyNotFoundException, which is logged and gives false. If OperativePartType is none of
        /// the three types or the part fails to insert, operative_part stays null and the Class
        /// assignment throws, again giving false.
        /// </summary>
        bool create_boolean_part(Newtonsoft.Json.Linq.JObject boolean_part_data, Vector displacement, Dictionary<int, ModelObject> objects)
        {
            bool result = false;

            try
            {
                int object_id = boolean_part_data.Value<int>("ID");
                BooleanPart boolean = new BooleanPart();

                int father_id = boolean_part_data.Value<int>("Father");
                boolean.Father = objects[father_id];
                var operative_part_data = boolean_part_data.Value<Newtonsoft.Json.Linq.JObject>("OperativePart");
                string operative_part_type = boolean_part_data.Value<string>("OperativePartType");
                Part operative_part = null;
                // The operative part is really inserted into the model and stored in objects under
                // its own JSON ID before the boolean uses it.
                if (operative_part_type == "CONTOUR_PLATE" && create_plate(operative_part_data, displacement, objects, true, out ContourPlate cp))
                    operative_part = cp;
                else if (operative_part_type == "BEAM" && create_beam(operative_part_data, displacement, objects, true, out Beam b))
                    operative_part = b;
                else if (operative_part_type == "POLY_BEAM" && create_polybeam(operative_part_data, displacement, objects, true, out PolyBeam pb))
                    operative_part = pb;
                operative_part.Class = "BlOpCl";
                boolean.OperativePart = operative_part;
                // BooleanType is read as a plain integer and cast straight to BooleanTypeEnum.
                boolean.Type = (BooleanPart.BooleanTypeEnum)boolean_part_data.Value<int>("BooleanType");

                if (boolean.Insert())
                {
                    objects[object_id] = boolean;

                    result = true;
                }
                // The temporary operative part is deleted whether or not the boolean was inserted,
                // so that a failed boolean leaves no stray part in the model.
                operative_part.Delete();
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }

            return result;
        }

        /// <summary>
        /// Applies the extra data that Deserialize returned for a part. Null integer attributes are
        /// written as int.MinValue, and null doubles as (double)int.MinValue, that is
        /// -2147483648.0. The three identifiers are stored as dynamic string properties only when
        /// they are non-empty.
        /// </summary>
        void set_other_properties(Part part, Phase phase, Dictionary<string, string> attributes_string, Dictionary<string, int?> attributes_int, Dictionary<string, double?> attributes_double, string component_identifier, string item_identifier, string instance_identifier)
        {
            part.SetPhase(phase);

            foreach (var attribute in attributes_string)
            {
                part.SetUserProperty(attribute.Key, attribute.Value);
            }

            foreach (var attribute in attributes_int)
            {
                if (!attribute.Value.HasValue)
                    part.SetUserProperty(attribute.Key, int.MinValue);
                else
                    part.SetUserProperty(attribute.Key, Convert.ToInt32(attribute.Value));
            }

            foreach (var attribute in attributes_double)
            {
                if (!attribute.Value.HasValue)
                    part.SetUserProperty(attribute.Key, (double)int.MinValue);
                else
                    part.SetUserProperty(attribute.Key, Convert.ToDouble(attribute.Value));
            }

            if (!string.IsNullOrEmpty(component_identifier))
                part.SetDynamicStringProperty("CS_CID", component_identifier);
            if (!string.IsNullOrEmpty(item_identifier))
                part.SetDynamicStringProperty("CS_IID", item_identifier);
            if (!string.IsNullOrEmpty(instance_identifier))
                part.SetDynamicStringProperty("CS_ISID", instance_identifier);
        }

        /// <summary>
        /// Bolt version of the user property writer. It uses the same null sentinels and sets no
        /// phase or identifiers.
        /// </summary>
        void set_other_properties(BoltGroup bolt, Dictionary<string, string> attributes_string, Dictionary<string, int?> attributes_int, Dictionary<string, double?> attributes_double)
        {
            foreach (var attribute in attributes_string)
            {
                bolt.SetUserProperty(attribute.Key, attribute.Value);
            }

            foreach (var attribute in attributes_int)
            {
                if (!attribute.Value.HasValue)
                    bolt.SetUserProperty(attribute.Key, int.MinValue);
                else
                    bolt.SetUserProperty(attribute.Key, Convert.ToInt32(attribute.Value));
            }

            foreach (var attribute in attributes_double)
            {
                if (!attribute.Value.HasValue)
                    bolt.SetUserProperty(attribute.Key, (double)int.MinValue);
                else
                    bolt.SetUserProperty(attribute.Key, Convert.ToDouble(attribute.Value));
            }
        }

        /// <summary>
        /// Expects an array of entries, each with ObjectId and a Properties array of PropertyName
        /// and PropertyValue pairs. Entries whose ObjectId is not in objects are skipped. An
        /// exception stops the remaining entries; it is logged and does not affect the build
        /// result.
        /// </summary>
        void set_dynamic_properties(dynamic dynamic_properties, Dictionary<int, ModelObject> objects)
        {
            try
            {
                foreach (dynamic dynamic_propeties_object in (System.Collections.IEnumerable)dynamic_properties)
                {
                    int object_id = (int)dynamic_propeties_object.ObjectId;
                    if (objects.ContainsKey(object_id))
                        foreach (dynamic dynamic_property in (System.Collections.IEnumerable)dynamic_propeties_object.Properties)
                        {
                            string property_name = (string)dynamic_property.PropertyName;
                            string property_value = (string)dynamic_property.PropertyValue;
                            objects[object_id].SetDynamicStringProperty(property_name, property_value);
                        }
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }
        }

        /// <summary>
        /// Expects AssemblyParts entries of PartId and an optional AssemblyPartId. A null
        /// AssemblyPartId takes the part out of its current assembly unless it is that assembly's
        /// main part. Otherwise the part joins the assembly of the referenced part. Entries that
        /// are missing from objects or are not Parts are skipped.
        /// </summary>
        void add_parts_to_assembly(dynamic source, Dictionary<int, ModelObject> objects)
        {
            try
            {
                foreach (dynamic assembly_part in (System.Collections.IEnumerable)source.AssemblyParts)
                {
                    int part_id = (int)assembly_part.PartId;
                    if (objects.ContainsKey(part_id))
                    {
                        if (objects[part_id] is Part part)
                        {
                            if (assembly_part.AssemblyPartId == null)
                            {
                                Assembly assembly = part.GetAssembly();
                                // Parts are compared by model Identifier ID, because the main part
                                // object returned here is a separate instance.
                                if (assembly.GetMainPart().Identifier.ID != part.Identifier.ID)
                                {
                                    // Если часть не является главной, то удаляем её из сборки
                                    assembly.Remove(part);
                                    assembly.Modify();
                                }
                            }
                            else
                            {
                                int assembly_part_id = (int)assembly_part.AssemblyPartId;
                                if (objects.ContainsKey(assembly_part_id))
                                    if (objects[assembly_part_id] is Part assembly_part_object)
                                    {
                                        // Добавляем деталь к новой сборке
                                        Assembly assembly = assembly_part_object.GetAssembly();
                                        assembly.Add(part);
                                        assembly.Modify();
                                    }
                            }

                        }
                    }
                }
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception);
            }
        }

        /// <summary>
        /// Asks the other side for data by writing this component's model ID as an int at offset 0
        /// of CE_BUFFER_IN. It then sets the CE_PLUGIN_REQUEST_CHANGING event, which must already
        /// exist.
        /// </summary>
        void request_changing()
        {
            using (MemoryMappedFile buffer = MemoryMappedFile.OpenExisting(CE_BUFFER_IN))
            {
                using (MemoryMappedViewAccessor accessor = buffer.CreateViewAccessor())
                {
                    int id = Identifier.ID;
                    // The ID is written before the event is set, so whoever waits on the event can
                    // read the ID as soon as it is signalled.
                    accessor.Write(0, ref id);
                    using (EventWaitHandle changed = EventWaitHandle.OpenExisting("CE_PLUGIN_REQUEST_CHANGING"))
                        changed.Set();
                }
            }
        }

        /// <summary>
        /// Uses the same buffer layout as request_changing. The event set is CE_PLUGIN_CHANGED on
        /// success and CE_PLUGIN_CHANGED_WRONG on failure.
        /// </summary>
        void notify_on_changed(bool is_successful)
        {
            using (MemoryMappedFile buffer = MemoryMappedFile.OpenExisting(CE_BUFFER_IN))
            {
                using (MemoryMappedViewAccessor accessor = buffer.CreateViewAccessor())
                {
                    int id = Identifier.ID;
                    accessor.Write(0, ref id);
                    using (EventWaitHandle changed = EventWaitHandle.OpenExisting(is_successful ? "CE_PLUGIN_CHANGED" : "CE_PLUGIN_CHANGED_WRONG"))
                        changed.Set();
                }
            }
        }

        /// <summary>
        /// Stores the current time in this component's CHANGED dynamic string property, in the form
        /// yyyy-MM-dd HH:mm:ssZ. If the selected object is not a Component, the null reference is
        /// caught and logged, so a failed stamp never fails the run.
        /// </summary>
        void write_changing_time()
        {
            try
            {
                // The date is stored in the universal sortable "u" format, which marks it as UTC,
                // so it is taken in UTC.
                Component component = model.SelectModelObject(Identifier) as Component;
                component.SetDynamicStringProperty("CHANGED", DateTime.UtcNow.ToString("u"));
            }
            catch (Exception exception)
            {
                CEPluginLogger.Current.Error(exception, "Ошибка записи времени изменения в компонент.");
            }
        }
    }
}
