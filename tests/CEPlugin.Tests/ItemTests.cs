/*
 * Builds payloads with the Host helpers, runs them through the plugin and checks the model objects
 * that come out. The items covered are parts, bolts, welds, fittings, cut planes and boolean
 * parts, plus the component-level settings for axes, dynamic properties and assemblies. Items
 * refer to each other by payload ID, or to objects already in the model by model ID. Such objects
 * are inserted before Run so their identifiers can go into the payload. The assertions read
 * Host.Run's outcome through Result, Created and Single<T>.
 */
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Plugins;
using Xunit;

namespace CEPlugin.Tests
{
    /// <summary>
    /// Each item type of the payload, run through CEPlugin.Run, as it comes out on the model's
    /// objects. Payloads are displaced by (10, 20, 30).
    /// </summary>
    public class ItemTests
    {
        /// <summary>
        /// Compares the three coordinates as one tuple, so a failure shows the whole point.
        /// Equality is exact, so expected values must be exactly what the displacement gives.
        /// </summary>
        static void AssertAt(Point point, double x, double y, double z) => Assert.Equal((x, y, z), (point.X, point.Y, point.Z));

        /// <summary>
        /// Builds a minimal two-point contour item with a plate profile. Fields in `more` go to
        /// Host.With together with it, which is how tests add Name or Stage that the assertions
        /// later read back from the created part.
        /// </summary>
        static object Contour(string type, int id, object more = null) => Host.With(new
        {
            Type = type, ID = id, Profile = new { ProfileString = "PL10" }, Material = new { }, Position = new { },
            PartNumber = new { }, AssemblyNumber = new { }, DeformingData = new { },
            ContourPoints = new[] { new { X = 0, Y = 0, Z = 0, Chamfer = new { } }, new { X = 100, Y = 0, Z = 0, Chamfer = new { } } }
        }, more);

        static Beam existing_part()
        {
            // Inserted into the model before Run, so the payload can refer to it by its model
            // identifier instead of a payload ID.
            var part = new Beam { EndPoint = new Point(100, 0, 0) };
            part.Insert();
            return part;
        }

        [Fact]
        public void Parts_take_their_properties_attributes_and_identifiers()
        {
            var outcome = Host.Run(Host.Payload(new[]
            {
                Host.Beam(1, new
                {
                    Name = "Балка", Class = "7", Material = new { MaterialString = "S235" }, Position = new { Depth = 2, PlaneOffset = 5.5 },
                    Stage = 3, ComponentIdentifier = "C", ItemIdentifier = "I", InstanceIdentifier = "S",
                    AttributesString = new { A_S = "s" },
                    AttributesInteger = new Dictionary<string, int?> { { "A_I", 4 }, { "A_NI", null } },
                    AttributesDouble = new Dictionary<string, double?> { { "A_D", 2.5 }, { "A_ND", null } }
                }),
                Contour("POLY_BEAM", 2, new { Stage = 4 }),
                Contour("CONTOUR_PLATE", 3, new { Name = "Пластина", Stage = 5 })
            }));

            Assert.True(outcome.Result);
            var beam = outcome.Single<Beam>();
            Assert.Equal(("Балка", "HEA200", "S235", "7"), (beam.Name, beam.Profile.ProfileString, beam.Material.MaterialString, beam.Class));
            Assert.Equal((2, 5.5), ((int)beam.Position.Depth, beam.Position.PlaneOffset));
            AssertAt(beam.EndPoint, 1010, 20, 30);
            string s = null; int i = 0, ni = 0; double d = 0, nd = 0;
            // Every call must succeed, including those whose payload value was null, so null
            // attributes are still written to the part.
            Assert.True(beam.GetUserProperty("A_S", ref s) && beam.GetUserProperty("A_I", ref i) && beam.GetUserProperty("A_NI", ref ni)
                && beam.GetUserProperty("A_D", ref d) && beam.GetUserProperty("A_ND", ref nd));
            // Null integer and null double attributes both come back as int.MinValue, and the
            // assertion pins exactly that value.
            Assert.Equal(("s", 4, int.MinValue, 2.5, (double)int.MinValue), (s, i, ni, d, nd));
            Assert.Equal(("C", "I", "S"), (Host.Dynamic(beam, "CS_CID"), Host.Dynamic(beam, "CS_IID"), Host.Dynamic(beam, "CS_ISID")));

            var polybeam = outcome.Single<PolyBeam>();
            var plate = outcome.Single<ContourPlate>();
            // Contour point (100, 0, 0) plus the displacement gives (110, 20, 30), and the plate's
            // first point (0, 0, 0) gives (10, 20, 30).
            AssertAt((Point)polybeam.Contour.ContourPoints[1], 110, 20, 30);
            AssertAt((Point)plate.Contour.ContourPoints[0], 10, 20, 30);
            Assert.Equal(("PL10", "Пластина"), (plate.Profile.ProfileString, plate.Name));
            // Phase numbers come from each item's Stage, so 3, 4 and 5 in the order beam,
            // polybeam, plate.
            var phases = new[] { (Part)beam, polybeam, plate }.Select(part => { part.GetPhase(out Phase phase); return phase.PhaseNumber; });
            Assert.Equal(new[] { 3, 4, 5 }, phases);
        }

        [Fact]
        public void Bolts_join_the_payloads_parts_and_parts_already_in_the_model()
        {
            var existing = existing_part();
            // Each bolt item points at the payload beam by ID 1 and at the pre-existing part by
            // its model ID, so both kinds of reference must resolve within one group.
            object bolt(string type, int id) => new
            {
                Type = type, ID = id, BoltStandard = "7990:M", BoltSize = 20, PartToBoltTo = 1, PartToBeBolted = existing.Identifier.ID,
                OtherPartsToBolt = new[] { 1 }, DistancesX = new[] { 50.0, 60 }, DistancesY = new[] { 70.0 },
                FirstPosition = Host.P(0, 0, 0), SecondPosition = Host.P(100, 0, 0), Position = new { },
                StartPointOffset = new { }, EndPointOffset = new { },
                AttributesString = new { B_S = "b" }, AttributesInteger = new { }, AttributesDouble = new { }
            };

            var outcome = Host.Run(Host.Payload(new[] { Host.Beam(1), bolt("BOLT_ARRAY", 2), bolt("BOLT_XY_LIST", 3) }));

            Assert.True(outcome.Result);
            var beam = outcome.Single<Beam>();
            foreach (BoltGroup group in new BoltGroup[] { outcome.Single<BoltArray>(), outcome.Single<BoltXYList>() })
            {
                // Only the text before the colon of BoltStandard is expected, so "7990:M" becomes
                // "7990".
                Assert.Equal(("7990", 20.0), (group.BoltStandard, group.BoltSize));
                Assert.Equal(new[] { 50.0, 60 }, group.DistancesX);
                Assert.Equal(new[] { 70.0 }, group.DistancesY);
                AssertAt(group.FirstPosition, 10, 20, 30);
                // Both positions are displaced: (0, 0, 0) becomes (10, 20, 30) and (100, 0, 0)
                // becomes (110, 20, 30).
                AssertAt(group.SecondPosition, 110, 20, 30);
                // Assert.Same checks reference identity, so these pass only if the group holds the
                // same instances that the outcome and the test hold.
                Assert.Same(beam, group.PartToBoltTo);
                Assert.Same(existing, group.PartToBeBolted);
                Assert.Equal(new[] { beam }, group.OtherPartsToBolt.Cast<Part>());
                string s = null;
                Assert.True(group.GetUserProperty("B_S", ref s));
                Assert.Equal("b", s);
            }
        }

        [Fact]
        public void Welds_join_their_main_and_secondary_objects()
        {
            var outcome = Host.Run(Host.Payload(new object[]
            {
                Host.Beam(1), Host.Beam(2),
                new { Type = "WELD", ID = 3, MainObject = 1, SecondaryObject = 2, SizeAbove = 6, Direction = Host.P(0, 0, 1) },
                new { Type = "POLYGON_WELD", ID = 4, MainObject = 2, Points = new[] { Host.P(0, 0, 0), Host.P(100, 0, 0) } }
            }));

            Assert.True(outcome.Result);
            // The weld assertions rely on Created keeping payload order, so beams[0] is ID 1 and
            // beams[1] is ID 2.
            var beams = outcome.Created.OfType<Beam>().ToList();
            var weld = outcome.Single<Weld>();
            Assert.Equal((beams[0], beams[1], 6.0), (weld.MainObject, weld.SecondaryObject, weld.SizeAbove));
            var polygon_weld = outcome.Single<PolygonWeld>();
            // A polygon weld given only MainObject is expected to use that same part as its
            // secondary object.
            Assert.Equal((beams[1], beams[1]), (polygon_weld.MainObject, polygon_weld.SecondaryObject));
            AssertAt((Point)polygon_weld.Polygon.Points[1], 110, 20, 30);
        }

        [Fact]
        public void Fittings_and_cut_planes_cut_their_father_at_the_displaced_plane()
        {
            // The origin is a position and gets displaced, while AxisX and AxisY are directions
            // and are expected unchanged.
            object plane = new { Origin = Host.P(1000, 0, 0), AxisX = Host.P(0, 1, 0), AxisY = Host.P(0, 0, 1) };

            var outcome = Host.Run(Host.Payload(new object[]
            {
                Host.Beam(1),
                new { Type = "FITTING", ID = 2, Father = 1, Plane = plane },
                new { Type = "CUT_PLANE", ID = 3, Father = 1, Plane = plane }
            }));

            Assert.True(outcome.Result);
            var beam = outcome.Single<Beam>();
            var fitting = outcome.Single<Fitting>();
            var cut = outcome.Single<CutPlane>();
            Assert.Equal((beam, beam), (fitting.Father, cut.Father));
            // Origin (1000, 0, 0) plus (10, 20, 30) gives (1010, 20, 30) for both the fitting and
            // the cut plane.
            AssertAt(fitting.Plane.Origin, 1010, 20, 30);
            AssertAt(cut.Plane.Origin, 1010, 20, 30);
            AssertAt(cut.Plane.AxisX, 0, 1, 0);
        }

        [Fact]
        public void Boolean_part_cuts_its_father_with_a_deleted_operative_part()
        {
            var outcome = Host.Run(Host.Payload(new object[]
            {
                Host.Beam(1),
                new { Type = "BOOLEAN_PART", ID = 2, Father = 1, BooleanType = 1, OperativePartType = "CONTOUR_PLATE", OperativePart = Contour("CONTOUR_PLATE", 3) }
            }));

            Assert.True(outcome.Result);
            var boolean = outcome.Single<BooleanPart>();
            Assert.Same(outcome.Single<Beam>(), boolean.Father);
            // The operative part is built from the nested contour item and displaced like any
            // other item. It is then removed from the model, so the boolean still references it
            // while SelectModelObject finds nothing.
            var operative = Assert.IsType<ContourPlate>(boolean.OperativePart);
            Assert.Equal("BlOpCl", operative.Class);
            AssertAt((Point)operative.Contour.ContourPoints[1], 110, 20, 30);
            Assert.Null(Host.Model.SelectModelObject(operative.Identifier));
        }

        [Fact]
        public void Axes_dynamic_properties_and_assemblies_in_the_component_plane()
        {
            var existing = existing_part();
            // The work plane is set to a known instance before Run, so the final assertion can
            // check by reference that Run restores it after working in the component plane.
            var work_plane = Host.Model.GetWorkPlaneHandler();
            var plane_before = new TransformationPlane();
            work_plane.SetCurrentTransformationPlane(plane_before);
            // Passes the pre-existing part to the run as a single-object input definition.
            var input = new List<PluginBase.InputDefinition>
            {
                new PluginBase.InputDefinition(new Identifier(existing.Identifier.ID), PluginBase.InputDefinition.InputTypeEnum.INPUT_1_OBJECT)
            };

            // With CreateAxes the run creates extra beams after the three payload beams, so index
            // 3 onward in Created are the axes.
            var outcome = Host.Run(Host.Payload(new[] { Host.Beam(1), Host.Beam(2), Host.Beam(3) }, new
            {
                ComponentCoordinateSystem = new { Origin = Host.P(5, 6, 7), AxisX = Host.P(0, 1, 0), AxisY = Host.P(-1, 0, 0) },
                CreateAxes = true,
                DynamicProperties = new[]
                {
                    new { ObjectId = 1, Properties = new[] { new { PropertyName = "D1", PropertyValue = "v1" } } },
                    new { ObjectId = existing.Identifier.ID, Properties = new[] { new { PropertyName = "D2", PropertyValue = "v2" } } }
                },
                AssemblyParts = new object[]
                {
                    new { PartId = 2, AssemblyPartId = 1 },
                    new { PartId = 3, AssemblyPartId = 1 },
                    new { PartId = 3, AssemblyPartId = (int?)null }
                }
            }), input);

            Assert.True(outcome.Result);
            var beams = outcome.Created.OfType<Beam>().ToList();
            // The three axes are told apart by class, "2", "3" and "4" in creation order.
            Assert.Equal(new[] { "2", "3", "4" }, beams.Skip(3).Select(axis => axis.Class));
            AssertAt(beams[5].EndPoint, 0, 0, 100);
            // D2 lands on the pre-existing part, so dynamic properties can target objects outside
            // the payload by model ID.
            Assert.Equal(("v1", "v2"), (Host.Dynamic(beams[0], "D1"), Host.Dynamic(existing, "D2")));
            // Beam 2 joins beam 1's assembly. Beam 3 was added too, but this test expects the
            // later entry with a null AssemblyPartId to leave it as the main part of its own
            // assembly.
            Assert.Same(beams[0], beams[1].GetAssembly().GetMainPart());
            Assert.Same(beams[2], beams[2].GetAssembly().GetMainPart());
            // Every created object, axes included, is expected to have its insertion plane at the
            // component origin (5, 6, 7).
            Assert.All(outcome.Created, created => AssertAt(created.InsertionPlane.CoordinateSystem.Origin, 5, 6, 7));
            Assert.Same(plane_before, work_plane.GetCurrentTransformationPlane());
        }
    }
}
