/*
 * Reads a text payload from a memory-mapped view, turns plugin input definitions and points into
 * JSON text with Newtonsoft's JsonTextWriter, and fills Tekla model objects in place from JObject
 * data. The writers nest: each inner object is built as its own string and then embedded raw in
 * the outer writer. The readers compose small per-sub-object Deserialize overloads, and the part
 * and bolt readers also hand back identifiers, phase and attribute dictionaries through out
 * parameters. References to other model objects go through get_object, which checks a
 * caller-supplied id map before falling back to the model stored by Initialize, so Initialize must
 * run before any such fallback.
 */
using System.Collections;
using System.IO;
using System.Linq;

using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CEPlugin
{
    /// <summary>
    /// Extension methods only; the one piece of state is the static model reference, shared by
    /// every caller in the process.
    /// </summary>
    internal static class SerializationExtensions
    {
        /// <summary>
        /// Set by Initialize and read only by get_object when an id is not in the caller's
        /// dictionary; it stays null until Initialize is called.
        /// </summary>
        static Model model;

        /// <summary>
        /// Stores the model for later id lookups; calling it again replaces the previous model for
        /// all subsequent deserialization.
        /// </summary>
        internal static void Initialize(this Model _model)
        {
            model = _model;
        }

        /// <summary>
        /// Reads the companion application's payload: an Int32 byte count at offset 0 followed by
        /// that many UTF-8 bytes. A count of 0 means that nothing has been sent yet.
        /// </summary>
        internal static bool GetData(this System.IO.MemoryMappedFiles.MemoryMappedViewAccessor accessor, out string data)
        {
            // The count at offset 0 sizes the buffer, and the text starts right after it at offset
            // sizeof(int), which is 4; for example a count of 3 copies bytes 4 to 6 and decodes
            // them as UTF-8.
            int length = accessor.ReadInt32(0);
            byte[] bytes = new byte[length];
            accessor.ReadArray(sizeof(int), bytes, 0, length);
            data = System.Text.Encoding.UTF8.GetString(bytes);
            // data is assigned in every case, so with a count of 0 the caller gets an empty string
            // together with false and should check the result before using data.
            return length != 0;
        }

        /// <summary>
        /// Produces {"InputDefinitions":[...]} with one element per definition in list order; an
        /// empty list gives an empty array.
        /// </summary>
        internal static string SerializeAsString(this System.Collections.Generic.List<Tekla.Structures.Plugins.PluginBase.InputDefinition> definitions)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            JsonTextWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject();// DEFINITIONS
            jw.WritePropertyName("InputDefinitions");
            jw.WriteStartArray();// DEFINITIONS ARRAY
            foreach (var def in definitions)
            {
                // WriteRawValue inserts the definition's JSON text as is, so it becomes a nested
                // object rather than a quoted, escaped string; the text must already be valid
                // JSON, which the definition serializer guarantees.
                jw.WriteRawValue(def.SerializeAsString());
            }
            jw.WriteEndArray();// DEFINITIONS ARRAY END
            jw.WriteEndObject();// DEFINITIONS END

            return sw.ToString();
        }

        /// <summary>
        /// Each definition becomes an object whose Type property holds the input type, followed by
        /// one property that depends on that type; input types not listed in the switch produce an
        /// object with Type alone.
        /// </summary>
        internal static string SerializeAsString(this Tekla.Structures.Plugins.PluginBase.InputDefinition definition)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            JsonTextWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject(); // INPUT_DEFINITION
            jw.WritePropertyName("Type");
            jw.WriteValue(definition.GetInputType());
            switch (definition.GetInputType())
            {
                case Tekla.Structures.Plugins.PluginBase.InputDefinition.InputTypeEnum.INPUT_1_POINT:
                    jw.WritePropertyName("Point");
                    // The input is cast with as, so this case relies on GetInput returning a Point
                    // for a one-point definition.
                    Tekla.Structures.Geometry3d.Point p = definition.GetInput() as Tekla.Structures.Geometry3d.Point;
                    // The point is embedded as a nested {"X":..,"Y":..,"Z":..} object, the same
                    // shape the Point Deserialize overloads read back.
                    jw.WriteRawValue(p.SerializeAsString());

                    break;
                case Tekla.Structures.Plugins.PluginBase.InputDefinition.InputTypeEnum.INPUT_2_POINTS:
                    ArrayList points = definition.GetInput() as ArrayList;
                    jw.WritePropertyName("Points");
                    jw.WriteStartArray(); // INPUTLINE_ARRAY
                    // OfType keeps only the Point elements of the list, so any other entries are
                    // skipped and the array holds just the points, in list order.
                    foreach (Tekla.Structures.Geometry3d.Point pt in points.OfType<Tekla.Structures.Geometry3d.Point>())
                    {
                        jw.WriteRawValue(pt.SerializeAsString());
                    }
                    jw.WriteEndArray(); // INPUTLINE_ARRAY

                    break;
                case Tekla.Structures.Plugins.PluginBase.InputDefinition.InputTypeEnum.INPUT_POLYGON:
                    jw.WritePropertyName("Polygon");
                    jw.WriteValue("INPUT_POLIGON_NOT_SERIALIZED!!!");
                    
                    break;
                case Tekla.Structures.Plugins.PluginBase.InputDefinition.InputTypeEnum.INPUT_1_OBJECT:
                    jw.WritePropertyName("Identifier");
                    // Only the numeric ID of the selected object is written, not the object
                    // itself, so a reader has to look the object up again by that number.
                    Tekla.Structures.Identifier id = definition.GetInput() as Tekla.Structures.Identifier;
                    jw.WriteValue(id.ID);

                    break;
                case Tekla.Structures.Plugins.PluginBase.InputDefinition.InputTypeEnum.INPUT_N_OBJECTS:
                    ArrayList ids = definition.GetInput() as ArrayList;
                    jw.WritePropertyName("Identifiers");
                    jw.WriteStartArray(); // SELECTEDOBJECTS_ARRAY
                    // OfType skips entries that are not Identifier, so the array holds one integer
                    // per selected object, for example [101, 205] for two selections.
                    foreach (Tekla.Structures.Identifier id_i in ids.OfType<Tekla.Structures.Identifier>())
                    {
                        jw.WriteValue(id_i.ID);
                    }
                    jw.WriteEndArray(); // SELECTEDOBJECTS_ARRAY

                    break;
            }
            jw.WriteEndObject(); // INPUT_DEFINITION

            return sw.ToString();
        }

        /// <summary>
        /// Writes the three coordinates as JSON numbers; a point (1, 2, 3) becomes
        /// {"X":1.0,"Y":2.0,"Z":3.0}.
        /// </summary>
        internal static string SerializeAsString(this Tekla.Structures.Geometry3d.Point point)
        {
            System.IO.StringWriter sw = new System.IO.StringWriter();
            JsonTextWriter jw = new JsonTextWriter(sw);
            jw.WriteStartObject(); // POINT
            jw.WritePropertyName("X");
            jw.WriteValue(point.X);
            jw.WritePropertyName("Y");
            jw.WriteValue(point.Y);
            jw.WritePropertyName("Z");
            jw.WriteValue(point.Z);
            jw.WriteEndObject(); // POINT

            return sw.ToString();
        }

        /// <summary>
        /// Only the profile name text is taken from the data; nothing else about the profile is
        /// read here.
        /// </summary>
        internal static void Deserialize(this Profile profile, JObject data)
        {
            profile.ProfileString = data.Value<string>("ProfileString");
        }

        internal static void Deserialize(this Material material, JObject data)
        {
            material.MaterialString = data.Value<string>("MaterialString");
        }

        internal static void Deserialize(this Position position, JObject data)
        {
            // The enum values arrive as integers and are cast directly; the cast accepts any
            // integer, so the sender has to use the numeric values of the Tekla enums.
            position.Depth = (Position.DepthEnum)data.Value<int>("Depth");
            position.DepthOffset = data.Value<double>("DepthOffset");
            position.Plane = (Position.PlaneEnum)data.Value<int>("Plane");
            position.PlaneOffset = data.Value<double>("PlaneOffset");
            position.Rotation = (Position.RotationEnum)data.Value<int>("Rotation");
            position.RotationOffset = data.Value<double>("RotationOffset");
        }

        internal static void Deserialize(this NumberingSeries numbering, JObject data)
        {
            numbering.Prefix = data.Value<string>("Prefix");
            numbering.StartNumber = data.Value<int>("StartNumber");
        }

        /// <summary>
        /// Used for named sub-objects such as StartPoint and EndPoint, which come out of the parent
        /// as JObject.
        /// </summary>
        internal static void Deserialize(this Point point, JObject data)
        {
            point.X = data.Value<double>("X");
            point.Y = data.Value<double>("Y");
            point.Z = data.Value<double>("Z");
        }

        /// <summary>
        /// Overload for array elements, which enumerate as JToken; the contour and polygon loops
        /// use it so they need no cast.
        /// </summary>
        internal static void Deserialize(this Point point, JToken data)
        {
            point.X = data.Value<double>("X");
            point.Y = data.Value<double>("Y");
            point.Z = data.Value<double>("Z");
        }

        /// <summary>
        /// Reads the same X/Y/Z keys as a point; used for coordinate system axes and the weld
        /// direction.
        /// </summary>
        internal static void Deserialize(this Vector vector, JObject data)
        {
            vector.X = data.Value<double>("X");
            vector.Y = data.Value<double>("Y");
            vector.Z = data.Value<double>("Z");
        }

        internal static void Deserialize(this Chamfer chamfer, JObject data)
        {
            // The chamfer type comes as an integer cast to ChamferTypeEnum, and the four sizes
            // follow as doubles under their own keys.
            chamfer.Type = (Chamfer.ChamferTypeEnum)data.Value<int>("Type");
            chamfer.X = data.Value<double>("X");
            chamfer.Y = data.Value<double>("Y");
            chamfer.DZ1 = data.Value<double>("DZ1");
            chamfer.DZ2 = data.Value<double>("DZ2");
        }

        /// <summary>
        /// Chosen over the Point(JToken) overload for contour points because ContourPoint is the
        /// more specific receiver; besides the coordinates it fills the point's own Chamfer from
        /// the nested "Chamfer" object.
        /// </summary>
        internal static void Deserialize(this ContourPoint point, JToken data)
        {
            point.X = data.Value<double>("X");
            point.Y = data.Value<double>("Y");
            point.Z = data.Value<double>("Z");
            // JToken.Value is an instance method, so a missing "Chamfer" entry makes this call
            // throw, and the exception reaches the caller because nothing here catches it.
            point.Chamfer.Deserialize(data.Value<JObject>("Chamfer"));
        }

        internal static void Deserialize(this Offset offset, JObject data)
        {
            // The three offset components are read as doubles from Dx, Dy and Dz.
            offset.Dx = data.Value<double>("Dx");
            offset.Dy = data.Value<double>("Dy");
            offset.Dz = data.Value<double>("Dz");
        }

        internal static void Deserialize(this DeformingData deforming, JObject data)
        {
            // Both angles, the cambering and the shortening are read as plain doubles with no
            // conversion.
            deforming.Angle = data.Value<double>("Angle");
            deforming.Angle2 = data.Value<double>("Angle2");
            deforming.Cambering = data.Value<double>("Cambering");
            deforming.Shortening = data.Value<double>("Shortening");
        }

        /// <summary>
        /// Writes into the existing Origin and axis objects instead of assigning new ones, so these
        /// properties must already hold objects.
        /// </summary>
        internal static void Deserialize(this Tekla.Structures.Geometry3d.CoordinateSystem coordinate_system, JObject data)
        {
            coordinate_system.Origin.Deserialize(data.Value<JObject>("Origin"));
            coordinate_system.AxisX.Deserialize(data.Value<JObject>("AxisX"));
            coordinate_system.AxisY.Deserialize(data.Value<JObject>("AxisY"));
        }

        internal static void Deserialize(this Plane plane, JObject data)
        {
            // Fills the plane's existing origin and axes with the same keys the coordinate system
            // uses.
            plane.Origin.Deserialize(data.Value<JObject>("Origin"));
            plane.AxisX.Deserialize(data.Value<JObject>("AxisX"));
            plane.AxisY.Deserialize(data.Value<JObject>("AxisY"));
        }

        /// <summary>
        /// Full read of a beam: identity and material properties, numbering, geometry and offsets
        /// first, then identification and attributes through read_part_identification.
        /// </summary>
        internal static void Deserialize(this Beam beam,
                                         JObject data,
                                         out Phase phase,
                                         out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                         out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                         out System.Collections.Generic.Dictionary<string, double?> attributes_double,
                                         out string component_identifier,
                                         out string item_identifier,
                                         out string instance_identifier)
        {
            // Every step before read_part_identification runs without a try, so a missing or
            // unconvertible field throws here and the out values are never produced.
            beam.Name = data.Value<string>("Name");
            beam.Profile.Deserialize(data.Value<JObject>("Profile"));
            beam.Material.Deserialize(data.Value<JObject>("Material"));
            beam.Position.Deserialize(data.Value<JObject>("Position"));
            beam.PartNumber.Deserialize(data.Value<JObject>("PartNumber"));
            beam.AssemblyNumber.Deserialize(data.Value<JObject>("AssemblyNumber"));
            beam.Class = data.Value<string>("Class");
            beam.Finish = data.Value<string>("Finish");
            beam.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            beam.CastUnitType = (Part.CastUnitTypeEnum)data.Value<int>("CastUnitType");
            beam.StartPoint.Deserialize(data.Value<JObject>("StartPoint"));
            beam.StartPointOffset.Deserialize(data.Value<JObject>("StartPointOffset"));
            beam.EndPoint.Deserialize(data.Value<JObject>("EndPoint"));
            beam.EndPointOffset.Deserialize(data.Value<JObject>("EndPointOffset"));
            // This step catches its own errors, so once it is reached the out values are always
            // assigned, even when the identification data is broken.
            read_part_identification(data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
        }

        /// <summary>
        /// Geometry-only overload: it leaves Name, Material, Class, Finish, the numbering series
        /// and CastUnitType unchanged and returns no identification, which suits updating the shape
        /// of an existing beam.
        /// </summary>
        internal static void Deserialize(this Beam beam, JObject data)
        {
            beam.Profile.Deserialize(data.Value<JObject>("Profile"));
            beam.Position.Deserialize(data.Value<JObject>("Position"));
            beam.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            beam.StartPoint.Deserialize(data.Value<JObject>("StartPoint"));
            beam.StartPointOffset.Deserialize(data.Value<JObject>("StartPointOffset"));
            beam.EndPoint.Deserialize(data.Value<JObject>("EndPoint"));
            beam.EndPointOffset.Deserialize(data.Value<JObject>("EndPointOffset"));
        }

        /// <summary>
        /// Same flow as the full beam read, but the shape comes from a ContourPoints array instead
        /// of start and end points.
        /// </summary>
        internal static void Deserialize(this PolyBeam beam,
                                         JObject data,
                                         out Phase phase,
                                         out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                         out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                         out System.Collections.Generic.Dictionary<string, double?> attributes_double,
                                         out string component_identifier,
                                         out string item_identifier,
                                         out string instance_identifier)
        {
            beam.Name = data.Value<string>("Name");
            beam.Profile.Deserialize(data.Value<JObject>("Profile"));
            beam.Material.Deserialize(data.Value<JObject>("Material"));
            beam.Position.Deserialize(data.Value<JObject>("Position"));
            beam.PartNumber.Deserialize(data.Value<JObject>("PartNumber"));
            beam.AssemblyNumber.Deserialize(data.Value<JObject>("AssemblyNumber"));
            beam.Class = data.Value<string>("Class");
            beam.Finish = data.Value<string>("Finish");
            beam.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            beam.CastUnitType = (Part.CastUnitTypeEnum)data.Value<int>("CastUnitType");
            // Points are added one by one in array order, and nothing clears the contour first, so
            // on a beam that already has points the new ones follow the old.
            foreach (var p in data.Value<JArray>("ContourPoints"))
            {
                ContourPoint cp = new ContourPoint();
                cp.Deserialize(p);
                beam.AddContourPoint(cp);
            }
            read_part_identification(data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
        }

        /// <summary>
        /// Geometry-only overload for a polybeam: profile, position, deforming data and contour,
        /// with the other properties left as they are.
        /// </summary>
        internal static void Deserialize(this PolyBeam beam, JObject data)
        {
            beam.Profile.Deserialize(data.Value<JObject>("Profile"));
            beam.Position.Deserialize(data.Value<JObject>("Position"));
            beam.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            // Adds to any contour the beam already has, because the existing points are not
            // removed first.
            foreach (var p in data.Value<JArray>("ContourPoints"))
            {
                ContourPoint cp = new ContourPoint();
                cp.Deserialize(p);
                beam.AddContourPoint(cp);
            }
        }

        /// <summary>
        /// Same steps as the polybeam read, applied to a plate; the contour order in the array
        /// becomes the order in which the points are added.
        /// </summary>
        internal static void Deserialize(this ContourPlate plate,
                                         JObject data,
                                         out Phase phase,
                                         out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                         out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                         out System.Collections.Generic.Dictionary<string, double?> attributes_double,
                                         out string component_identifier,
                                         out string item_identifier,
                                         out string instance_identifier)
        {
            plate.Name = data.Value<string>("Name");
            plate.Profile.Deserialize(data.Value<JObject>("Profile"));
            plate.Material.Deserialize(data.Value<JObject>("Material"));
            plate.Position.Deserialize(data.Value<JObject>("Position"));
            plate.PartNumber.Deserialize(data.Value<JObject>("PartNumber"));
            plate.AssemblyNumber.Deserialize(data.Value<JObject>("AssemblyNumber"));
            plate.Class = data.Value<string>("Class");
            plate.Finish = data.Value<string>("Finish");
            plate.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            plate.CastUnitType = (Part.CastUnitTypeEnum)data.Value<int>("CastUnitType");
            foreach (var p in data.Value<JArray>("ContourPoints"))
            {
                ContourPoint cp = new ContourPoint();
                cp.Deserialize(p);
                plate.AddContourPoint(cp);
            }
            read_part_identification(data, out phase, out attributes_string, out attributes_int, out attributes_double, out component_identifier, out item_identifier, out instance_identifier);
        }

        /// <summary>
        /// Geometry-only overload for a plate: name, material, numbering, class, finish and
        /// identification are not touched.
        /// </summary>
        internal static void Deserialize(this ContourPlate plate, JObject data)
        {
            plate.Profile.Deserialize(data.Value<JObject>("Profile"));
            plate.Position.Deserialize(data.Value<JObject>("Position"));
            plate.DeformingData.Deserialize(data.Value<JObject>("DeformingData"));
            // As with polybeams, the new contour points are added after any the plate already
            // holds.
            foreach (var p in data.Value<JArray>("ContourPoints"))
            {
                ContourPoint cp = new ContourPoint();
                cp.Deserialize(p);
                plate.AddContourPoint(cp);
            }
        }

        /// <summary>
        /// Each piece of identification is read in its own try block, so one bad value is logged
        /// and replaced by a fallback without stopping the rest.
        /// </summary>
        private static void read_part_identification(JObject data,
                                                     out Phase phase,
                                                     out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                                     out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                                     out System.Collections.Generic.Dictionary<string, double?> attributes_double,
                                                     out string component_identifier,
                                                     out string item_identifier,
                                                     out string instance_identifier)
        {
            try
            {
                component_identifier = data.Value<string>("ComponentIdentifier");
            }
            catch (System.Exception ex)
            {
                // On failure the identifier becomes null; the caller has to handle a null
                // identifier as well as a missing one.
                component_identifier = null;
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации идентификатора компонента. ");
            }
            try
            {
                item_identifier = data.Value<string>("ItemIdentifier");
            }
            catch (System.Exception ex)
            {
                item_identifier = null;
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации идентификатора детали. ");
            }
            try
            {
                instance_identifier = data.Value<string>("InstanceIdentifier");
            }
            catch (System.Exception ex)
            {
                instance_identifier = null;
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации идентификатора экземпляра. ");
            }
            try
            {
                // The stage integer is passed to the Phase constructor; if the read or the
                // construction throws, the parameterless Phase is used instead.
                int stage = data.Value<int>("Stage");
                phase = new Phase(stage);
            }
            catch (System.Exception ex)
            {
                phase = new Phase();
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации стадии детали. ");
            }
            // Each dictionary is created before its try, so the caller always gets a dictionary;
            // if "AttributesString" is absent, enumerating the null result throws, the outer catch
            // logs it, and the dictionary stays empty.
            attributes_string = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                JObject as_string = data.Value<JObject>("AttributesString");
                foreach (var value in as_string)
                {
                    // The per-entry try means one value that fails to convert is logged and
                    // skipped while the remaining entries are still read.
                    try
                    {
                        // A key that is already present is never overwritten, so the first value
                        // for a name wins.
                        if (!attributes_string.ContainsKey(value.Key))
                            attributes_string[value.Key] = value.Value.Value<string>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (string). ");
            }
            // Integer attributes follow the same pattern with int? values, so the dictionary can
            // also hold null entries.
            attributes_int = new System.Collections.Generic.Dictionary<string, int?>();
            try
            {
                JObject as_int = data.Value<JObject>("AttributesInteger");
                foreach (var value in as_int)
                {
                    try
                    {
                        if (!attributes_int.ContainsKey(value.Key))
                            attributes_int[value.Key] = value.Value.Value<int?>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (int). ");
            }
            // Double attributes follow the same pattern with double? values; a failure here leaves
            // the string and integer dictionaries intact.
            attributes_double = new System.Collections.Generic.Dictionary<string, double?>();
            try
            {
                JObject as_double = data.Value<JObject>("AttributesDouble");
                foreach (var value in as_double)
                {
                    try
                    {
                        if (!attributes_double.ContainsKey(value.Key))
                            attributes_double[value.Key] = value.Value.Value<double?>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (double). ");
            }
        }

        /// <summary>
        /// Copies every bolt setting, then the spacing lists, then the connected parts, then the
        /// attributes; unlike the attributes, failures in the earlier steps propagate to the
        /// caller.
        /// </summary>
        internal static void Deserialize(this BoltArray bolt_array,
                                         JObject data,
                                         System.Collections.Generic.Dictionary<int, ModelObject> objects,
                                         out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                         out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                         out System.Collections.Generic.Dictionary<string, double?> attributes_double)
        {
            bolt_array.Bolt = data.Value<bool>("Bolt");
            bolt_array.BoltSize = data.Value<double>("BoltSize");
            // Keeps only the text before the first colon, so "A:B" becomes "A" and a value with no
            // colon is kept whole; a missing value makes Split throw.
            bolt_array.BoltStandard = data.Value<string>("BoltStandard").Split(':')[0];
            bolt_array.BoltType = (BoltArray.BoltTypeEnum)data.Value<int>("BoltType");
            bolt_array.ConnectAssemblies = data.Value<bool>("ConnectAssemblies");
            bolt_array.CutLength = data.Value<double>("CutLength");
            bolt_array.EndPointOffset.Deserialize(data.Value<JObject>("EndPointOffset"));
            bolt_array.ExtraLength = data.Value<double>("ExtraLength");
            bolt_array.FirstPosition.Deserialize(data.Value<JObject>("FirstPosition"));
            bolt_array.Hole1 = data.Value<bool>("Hole1");
            bolt_array.Hole2 = data.Value<bool>("Hole2");
            bolt_array.Hole3 = data.Value<bool>("Hole3");
            bolt_array.Hole4 = data.Value<bool>("Hole4");
            bolt_array.Hole5 = data.Value<bool>("Hole5");
            bolt_array.HoleType = (BoltArray.BoltHoleTypeEnum)data.Value<int>("HoleType");
            bolt_array.Length = data.Value<double>("Length");
            bolt_array.Nut1 = data.Value<bool>("Nut1");
            bolt_array.Nut2 = data.Value<bool>("Nut2");
            bolt_array.Position.Deserialize(data.Value<JObject>("Position"));
            bolt_array.RotateSlots = (BoltArray.BoltRotateSlotsEnum)data.Value<int>("RotateSlots");
            bolt_array.SecondPosition.Deserialize(data.Value<JObject>("SecondPosition"));
            bolt_array.SlottedHoleX = data.Value<double>("SlottedHoleX");
            bolt_array.SlottedHoleY = data.Value<double>("SlottedHoleY");
            bolt_array.StartPointOffset.Deserialize(data.Value<JObject>("StartPointOffset"));
            bolt_array.ThreadInMaterial = (BoltArray.BoltThreadInMaterialEnum)data.Value<int>("ThreadInMaterial");
            bolt_array.Tolerance = data.Value<double>("Tolerance");
            bolt_array.Washer1 = data.Value<bool>("Washer1");
            bolt_array.Washer2 = data.Value<bool>("Washer2");
            bolt_array.Washer3 = data.Value<bool>("Washer3");

            // Each array element is added as one X distance in array order, so [50, 100] adds 50
            // and then 100; existing distances are not cleared first.
            foreach (var x in data.Value<JArray>("DistancesX"))
            {
                bolt_array.AddBoltDistX(x.Value<double>());
            }

            foreach (var y in data.Value<JArray>("DistancesY"))
            {
                bolt_array.AddBoltDistY(y.Value<double>());
            }
            // Parts are set only after the geometry, and the ids are resolved through the shared
            // object map or the model.
            define_bolt_parts(bolt_array, data, objects);
            read_bolt_identification(data, out attributes_string, out attributes_int, out attributes_double);
        }

        /// <summary>
        /// Reads the same keys in the same order as the bolt array overload, so one JSON shape
        /// serves both bolt group kinds.
        /// </summary>
        internal static void Deserialize(this BoltXYList bolt_xy_list,
                                         JObject data,
                                         System.Collections.Generic.Dictionary<int, ModelObject> objects,
                                         out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                         out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                         out System.Collections.Generic.Dictionary<string, double?> attributes_double)
        {
            bolt_xy_list.Bolt = data.Value<bool>("Bolt");
            bolt_xy_list.BoltSize = data.Value<double>("BoltSize");
            bolt_xy_list.BoltStandard = data.Value<string>("BoltStandard").Split(':')[0];
            bolt_xy_list.BoltType = (BoltArray.BoltTypeEnum)data.Value<int>("BoltType");
            bolt_xy_list.ConnectAssemblies = data.Value<bool>("ConnectAssemblies");
            bolt_xy_list.CutLength = data.Value<double>("CutLength");
            bolt_xy_list.EndPointOffset.Deserialize(data.Value<JObject>("EndPointOffset"));
            bolt_xy_list.ExtraLength = data.Value<double>("ExtraLength");
            bolt_xy_list.FirstPosition.Deserialize(data.Value<JObject>("FirstPosition"));
            bolt_xy_list.Hole1 = data.Value<bool>("Hole1");
            bolt_xy_list.Hole2 = data.Value<bool>("Hole2");
            bolt_xy_list.Hole3 = data.Value<bool>("Hole3");
            bolt_xy_list.Hole4 = data.Value<bool>("Hole4");
            bolt_xy_list.Hole5 = data.Value<bool>("Hole5");
            bolt_xy_list.HoleType = (BoltArray.BoltHoleTypeEnum)data.Value<int>("HoleType");
            bolt_xy_list.Length = data.Value<double>("Length");
            bolt_xy_list.Nut1 = data.Value<bool>("Nut1");
            bolt_xy_list.Nut2 = data.Value<bool>("Nut2");
            bolt_xy_list.Position.Deserialize(data.Value<JObject>("Position"));
            bolt_xy_list.RotateSlots = (BoltArray.BoltRotateSlotsEnum)data.Value<int>("RotateSlots");
            bolt_xy_list.SecondPosition.Deserialize(data.Value<JObject>("SecondPosition"));
            bolt_xy_list.SlottedHoleX = data.Value<double>("SlottedHoleX");
            bolt_xy_list.SlottedHoleY = data.Value<double>("SlottedHoleY");
            bolt_xy_list.StartPointOffset.Deserialize(data.Value<JObject>("StartPointOffset"));
            bolt_xy_list.ThreadInMaterial = (BoltArray.BoltThreadInMaterialEnum)data.Value<int>("ThreadInMaterial");
            bolt_xy_list.Tolerance = data.Value<double>("Tolerance");
            bolt_xy_list.Washer1 = data.Value<bool>("Washer1");
            bolt_xy_list.Washer2 = data.Value<bool>("Washer2");
            bolt_xy_list.Washer3 = data.Value<bool>("Washer3");

            // As with the bolt array, the distances are appended in array order without removing
            // earlier ones.
            foreach (var x in data.Value<JArray>("DistancesX"))
            {
                bolt_xy_list.AddBoltDistX(x.Value<double>());
            }

            foreach (var y in data.Value<JArray>("DistancesY"))
            {
                bolt_xy_list.AddBoltDistY(y.Value<double>());
            }
            define_bolt_parts(bolt_xy_list, data, objects);
            read_bolt_identification(data, out attributes_string, out attributes_int, out attributes_double);
        }

        /// <summary>
        /// Takes the common BoltGroup base so both bolt overloads share it; each id goes through
        /// get_object, and the as cast turns a result that is not a Part into null.
        /// </summary>
        private static void define_bolt_parts(BoltGroup bolt_group, JObject data, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            int part_to_bolt_to = data.Value<int>("PartToBoltTo");
            bolt_group.PartToBoltTo = get_object(part_to_bolt_to, objects) as Part;
            int part_to_be_bolted = data.Value<int>("PartToBeBolted");
            bolt_group.PartToBeBolted = get_object(part_to_be_bolted, objects) as Part;
            // "OtherPartsToBolt" must be an array of integer ids; each one is resolved and added
            // in order.
            foreach (var part_id in data.Value<JArray>("OtherPartsToBolt"))
            {
                int id = part_id.Value<int>();
                bolt_group.OtherPartsToBolt.Add(get_object(id, objects) as Part);
            }
        }

        /// <summary>
        /// The attribute part of read_part_identification, without the identifiers and phase; the
        /// dictionaries are always created, and bad entries are logged and skipped.
        /// </summary>
        private static void read_bolt_identification(JObject data,
                                                     out System.Collections.Generic.Dictionary<string, string> attributes_string,
                                                     out System.Collections.Generic.Dictionary<string, int?> attributes_int,
                                                     out System.Collections.Generic.Dictionary<string, double?> attributes_double)
        {
            attributes_string = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                JObject as_string = data.Value<JObject>("AttributesString");
                foreach (var value in as_string)
                {
                    try
                    {
                        // As for parts, a key that is already present keeps its first value.
                        if (!attributes_string.ContainsKey(value.Key))
                            attributes_string[value.Key] = value.Value.Value<string>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (string). ");
            }
            attributes_int = new System.Collections.Generic.Dictionary<string, int?>();
            try
            {
                JObject as_int = data.Value<JObject>("AttributesInteger");
                foreach (var value in as_int)
                {
                    try
                    {
                        if (!attributes_int.ContainsKey(value.Key))
                            attributes_int[value.Key] = value.Value.Value<int?>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (int). ");
            }
            // A missing or broken double collection leaves this dictionary empty without affecting
            // the other two.
            attributes_double = new System.Collections.Generic.Dictionary<string, double?>();
            try
            {
                JObject as_double = data.Value<JObject>("AttributesDouble");
                foreach (var value in as_double)
                {
                    try
                    {
                        if (!attributes_double.ContainsKey(value.Key))
                            attributes_double[value.Key] = value.Value.Value<double?>();
                    }
                    catch (System.Exception ex)
                    {
                        CEPluginLogger.Current.Error(ex, "Ошибка инициализации атрибута " + value.Key + ". ");
                    }
                }
            }
            catch (System.Exception ex)
            {
                CEPluginLogger.Current.Error(ex, "Ошибка инициализации коллекции атрибутов (double). ");
            }
        }

        /// <summary>
        /// Copies all weld settings as plain values or integer-cast enums, then resolves the two
        /// welded objects by id.
        /// </summary>
        internal static void Deserialize(this Weld weld, JObject data, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            weld.AngleAbove = data.Value<double>("AngleAbove");
            weld.AngleBelow = data.Value<double>("AngleBelow");
            weld.AroundWeld = data.Value<bool>("AroundWeld");
            weld.ConnectAssemblies = data.Value<bool>("ConnectAssemblies");
            weld.ContourAbove = (BaseWeld.WeldContourEnum)data.Value<int>("ContourAbove");
            weld.ContourBelow = (BaseWeld.WeldContourEnum)data.Value<int>("ContourBelow");
            // The direction is written into the weld's existing Direction vector, not replaced.
            weld.Direction.Deserialize(data.Value<JObject>("Direction"));
            weld.EffectiveThroatAbove = data.Value<double>("EffectiveThroatAbove");
            weld.EffectiveThroatBelow = data.Value<double>("EffectiveThroatBelow");
            weld.ElectrodeClassification = (BaseWeld.WeldElectrodeClassificationEnum)data.Value<int>("ElectrodeClassification");
            weld.ElectrodeCoefficient = data.Value<double>("ElectrodeCoefficient");
            weld.ElectrodeStrength = data.Value<double>("ElectrodeStrength");
            weld.FinishAbove = (BaseWeld.WeldFinishEnum)data.Value<int>("FinishAbove");
            weld.FinishBelow = (BaseWeld.WeldFinishEnum)data.Value<int>("FinishBelow");
            weld.IncrementAmountAbove = data.Value<int>("IncrementAmountAbove");
            weld.IncrementAmountBelow = data.Value<int>("IncrementAmountBelow");
            weld.IntermittentType = (BaseWeld.WeldIntermittentTypeEnum)data.Value<int>("IntermittentType");
            weld.LengthAbove = data.Value<double>("LengthAbove");
            weld.LengthBelow = data.Value<double>("LengthBelow");
            weld.NDTInspection = (BaseWeld.WeldNDTInspectionEnum)data.Value<int>("NDTInspection");
            weld.PitchAbove = data.Value<double>("PitchAbove");
            weld.PitchBelow = data.Value<double>("PitchBelow");
            weld.Placement = (BaseWeld.WeldPlacementTypeEnum)data.Value<int>("Placement");
            weld.Position = (Weld.WeldPositionEnum)data.Value<int>("Position");
            weld.PrefixAboveLine = data.Value<string>("PrefixAboveLine");
            weld.PrefixBelowLine = data.Value<string>("PrefixBelowLine");
            weld.Preparation = (BaseWeld.WeldPreparationTypeEnum)data.Value<int>("Preparation");
            weld.ProcessType = (BaseWeld.WeldProcessTypeEnum)data.Value<int>("ProcessType");
            weld.ReferenceText = data.Value<string>("ReferenceText");
            weld.RootFaceAbove = data.Value<double>("RootFaceAbove");
            weld.RootFaceBelow = data.Value<double>("RootFaceBelow");
            weld.RootOpeningAbove = data.Value<double>("RootOpeningAbove");
            weld.RootOpeningBelow = data.Value<double>("RootOpeningBelow");
            weld.ShopWeld = data.Value<bool>("ShopWeld");
            weld.SizeAbove = data.Value<double>("SizeAbove");
            weld.SizeBelow = data.Value<double>("SizeBelow");
            weld.TypeAbove = (BaseWeld.WeldTypeEnum)data.Value<int>("TypeAbove");
            weld.TypeBelow = (BaseWeld.WeldTypeEnum)data.Value<int>("TypeBelow");
            weld.WeldNumberPrefix = data.Value<string>("WeldNumberPrefix");

            int id_one = data.Value<int>("MainObject");
            // The id is resolved from the caller's map first and from the model otherwise.
            weld.MainObject = get_object(id_one, objects);

            int id_two = data.Value<int>("SecondaryObject");
            // When the secondary id resolves to null, the main object is used for both sides; for
            // example, if the id is neither in the map nor found in the model, SecondaryObject
            // becomes MainObject.
            weld.SecondaryObject = get_object(id_two, objects) ?? weld.MainObject;
        }

        /// <summary>
        /// Same fields as the plain weld except Direction and Position; the shape comes from a
        /// "Points" array instead.
        /// </summary>
        internal static void Deserialize(this PolygonWeld weld, JObject data, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            weld.AngleAbove = data.Value<double>("AngleAbove");
            weld.AngleBelow = data.Value<double>("AngleBelow");
            weld.AroundWeld = data.Value<bool>("AroundWeld");
            weld.ConnectAssemblies = data.Value<bool>("ConnectAssemblies");
            weld.ContourAbove = (BaseWeld.WeldContourEnum)data.Value<int>("ContourAbove");
            weld.ContourBelow = (BaseWeld.WeldContourEnum)data.Value<int>("ContourBelow");
            weld.EffectiveThroatAbove = data.Value<double>("EffectiveThroatAbove");
            weld.EffectiveThroatBelow = data.Value<double>("EffectiveThroatBelow");
            weld.ElectrodeClassification = (BaseWeld.WeldElectrodeClassificationEnum)data.Value<int>("ElectrodeClassification");
            weld.ElectrodeCoefficient = data.Value<double>("ElectrodeCoefficient");
            weld.ElectrodeStrength = data.Value<double>("ElectrodeStrength");
            weld.FinishAbove = (BaseWeld.WeldFinishEnum)data.Value<int>("FinishAbove");
            weld.FinishBelow = (BaseWeld.WeldFinishEnum)data.Value<int>("FinishBelow");
            weld.IncrementAmountAbove = data.Value<int>("IncrementAmountAbove");
            weld.IncrementAmountBelow = data.Value<int>("IncrementAmountBelow");
            weld.IntermittentType = (BaseWeld.WeldIntermittentTypeEnum)data.Value<int>("IntermittentType");
            weld.LengthAbove = data.Value<double>("LengthAbove");
            weld.LengthBelow = data.Value<double>("LengthBelow");
            weld.NDTInspection = (BaseWeld.WeldNDTInspectionEnum)data.Value<int>("NDTInspection");
            weld.PitchAbove = data.Value<double>("PitchAbove");
            weld.PitchBelow = data.Value<double>("PitchBelow");
            weld.Placement = (BaseWeld.WeldPlacementTypeEnum)data.Value<int>("Placement");
            weld.PrefixAboveLine = data.Value<string>("PrefixAboveLine");
            weld.PrefixBelowLine = data.Value<string>("PrefixBelowLine");
            weld.Preparation = (BaseWeld.WeldPreparationTypeEnum)data.Value<int>("Preparation");
            weld.ProcessType = (BaseWeld.WeldProcessTypeEnum)data.Value<int>("ProcessType");
            weld.ReferenceText = data.Value<string>("ReferenceText");
            weld.RootFaceAbove = data.Value<double>("RootFaceAbove");
            weld.RootFaceBelow = data.Value<double>("RootFaceBelow");
            weld.RootOpeningAbove = data.Value<double>("RootOpeningAbove");
            weld.RootOpeningBelow = data.Value<double>("RootOpeningBelow");
            weld.ShopWeld = data.Value<bool>("ShopWeld");
            weld.SizeAbove = data.Value<double>("SizeAbove");
            weld.SizeBelow = data.Value<double>("SizeBelow");
            weld.TypeAbove = (BaseWeld.WeldTypeEnum)data.Value<int>("TypeAbove");
            weld.TypeBelow = (BaseWeld.WeldTypeEnum)data.Value<int>("TypeBelow");
            weld.WeldNumberPrefix = data.Value<string>("WeldNumberPrefix");
            // Each element becomes a new Point read through the JToken overload and is appended to
            // the weld's existing polygon in array order.
            foreach (var p in data.Value<JArray>("Points"))
            {
                Point point = new Point();
                point.Deserialize(p);
                weld.Polygon.Points.Add(point);
            }

            int id_one = data.Value<int>("MainObject");
            weld.MainObject = get_object(id_one, objects);

            int id_two = data.Value<int>("SecondaryObject");
            // The same fallback as the plain weld: a null secondary object becomes the main
            // object.
            weld.SecondaryObject = get_object(id_two, objects) ?? weld.MainObject;
        }

        internal static void Deserialize(this Fitting fitting, JObject data, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            // The father id is resolved through the same map-then-model lookup as the bolt and
            // weld references.
            int father = data.Value<int>("Father");
            fitting.Father = get_object(father, objects);
            // The plane is filled in place from its origin and two axes.
            fitting.Plane.Deserialize(data.Value<JObject>("Plane"));
        }

        internal static void Deserialize(this CutPlane cut_plane, JObject data, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            // Same as a fitting: the father is resolved by id and the cutting plane is filled in
            // place.
            int father = data.Value<int>("Father");
            cut_plane.Father = get_object(father, objects);
            cut_plane.Plane.Deserialize(data.Value<JObject>("Plane"));
        }

        /// <summary>
        /// Ids in the caller's map win; for example, with the map {7: beamA}, id 7 returns beamA
        /// without touching the model, while an id not in the map is looked up as a model
        /// Identifier.
        /// </summary>
        private static ModelObject get_object(int object_id, System.Collections.Generic.Dictionary<int, ModelObject> objects)
        {
            if (objects.ContainsKey(object_id))
                return objects[object_id];
            else
            {
                Tekla.Structures.Identifier id = new Tekla.Structures.Identifier(object_id);
                // This path uses the static model, so Initialize must have been called before;
                // otherwise model is null and this call throws.
                return model.SelectModelObject(id);
            }
        }
    }
}
