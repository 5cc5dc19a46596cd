/*
 * Runs the plugin end to end through Host.Run and checks the outcome's Result, the signal sent
 * with the component's ID, and the created objects. The cases cover a missing payload, a
 * successful build, references the plugin cannot resolve, a part the model refuses, and a run
 * without the companion, whose error is expected in the log file.
 */
using System.IO;
using Tekla.Structures.Model;
using Xunit;

namespace CEPlugin.Tests
{
    public class RunTests
    {
        [Fact]
        public void Without_payload_asks_the_companion_for_data()
        {
            // With no payload nothing is built; the run still succeeds and only signals that it
            // needs data.
            var outcome = Host.Run(null);

            Assert.True(outcome.Result);
            Assert.Equal("CE_PLUGIN_REQUEST_CHANGING", outcome.Signal);
            Assert.Equal(outcome.Component.Identifier.ID, outcome.SignalledId);
            Assert.Empty(outcome.Created);
        }

        [Fact]
        public void Payload_with_a_beam_builds_it_and_reports_the_change()
        {
            var outcome = Host.Run(Host.Payload(new[] { Host.Beam(1) }));

            Assert.True(outcome.Result);
            Assert.Equal("CE_PLUGIN_CHANGED", outcome.Signal);
            Assert.Equal(outcome.Component.Identifier.ID, outcome.SignalledId);
            var beam = outcome.Single<Beam>();
            Assert.Equal("HEA200", beam.Profile.ProfileString);
            Assert.Equal((10, 20, 30), (beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z));
            Assert.Equal((1010, 20, 30), (beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z));
            Assert.NotNull(Host.Dynamic(outcome.Component, "CHANGED"));
        }

        [Fact]
        public void Boolean_part_on_an_unknown_father_fails_the_rebuild()
        {
            // Father 99 matches no payload item, so the whole rebuild fails and nothing is left
            // created.
            var outcome = Host.Run(Host.Payload(new[] { new { Type = "BOOLEAN_PART", ID = 2, Father = 99 } }));

            Assert.False(outcome.Result);
            Assert.Equal("CE_PLUGIN_CHANGED_WRONG", outcome.Signal);
            Assert.Empty(outcome.Created);
        }

        [Fact]
        public void Beam_that_the_host_refuses_fails_the_rebuild_and_its_boolean()
        {
            // Start and end coincide, so the model refuses the beam; this fails beam 2 and also
            // the boolean that uses the same shape as its operative part.
            var zero_length = new { StartPoint = Host.P(500, 0, 0), EndPoint = Host.P(500, 0, 0) };
            var outcome = Host.Run(Host.Payload(new object[]
            {
                Host.Beam(1), Host.Beam(2, zero_length),
                new { Type = "BOOLEAN_PART", ID = 3, Father = 1, BooleanType = 1, OperativePartType = "BEAM", OperativePart = Host.Beam(4, zero_length) }
            }));

            Assert.False(outcome.Result);
            Assert.Equal("CE_PLUGIN_CHANGED_WRONG", outcome.Signal);
            // Only beam 1 remains among the created objects.
            Assert.Single(outcome.Created);
        }

        [Fact]
        public void Without_the_companion_the_error_goes_to_the_log()
        {
            // Records the log's current text first, so only what this run adds is searched, since
            // the file can already hold earlier output.
            string logged = File.Exists(Host.LogPath) ? File.ReadAllText(Host.LogPath) : "";

            var outcome = Host.Run("", with_companion: false);

            Assert.False(outcome.Result);
            string log = File.ReadAllText(Host.LogPath).Substring(logged.Length);
            Assert.Contains("FileNotFoundException", log);
        }
    }
}
