/*
 * Exercises the CysaNia plug-in without its COM application. Create stores settings with one
 * enabled application named Main and takes the provider's only instance. Call reaches a public or
 * private instance method by reflection and passes it one string. The accession tests compare
 * TransformCernerAccessionToUnformatted with fixed expected strings; the invoke test reads the
 * acknowledgement recorded by FakeAgent; the last test shows that Activate throws and leaves the
 * status at Error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dravonor.Synapse.Agent.CysaNia;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Xunit;

namespace PlugIns.Tests
{
    /// <summary>
    /// The CysaNia COM application cannot be reached here (Type.GetTypeFromProgID), so its handlers
    /// are called on the instance the provider makes, as the agent would call them once listening.
    /// </summary>
    public class CysaNiaTests
    {
        private static IPlugIn Create(FakeAgent agent, string formatProperty = "accessionNumber", string format = "%5s%2y%3d%6?")
        {
            // Must be set before the provider is built, because FakeAgent returns this object from
            // GetModeledPlugInSettings.
            agent.ModeledSettings = new CysaNiaSettings
            {
                Applications = new List<CysaNiaInstanceSettings>
                {
                    new CysaNiaInstanceSettings { Name = "Main", Enabled = true, ProgID = "CysaNia.Application", ProgIDVersionDependent = "CysaNia.Application.1",
                                                  AccNumFormattingPropertyName = formatProperty, AccNumFormattingPropertyFormat = format }
                }
            };
            var provider = new CysaNiaProvider(agent);
            return provider.GetInstance(provider.Names.Single());
        }

        private static object Call(IPlugIn plugIn, string method, string argument) =>
            plugIn.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(plugIn, new object[] { argument });

        [Theory]
        [InlineData("123-13-045-77", "001232013045000077")]       // site, year, institution, sequence
        [InlineData("CT-14-55", "00000CT20140000055")]            // modality, year, sequence
        [InlineData("0012313045000077", "001232013045000077")]    // positional format %5s%2y%3d%6?
        public void AccessionIsConvertedToTheCysaNiaFormat(string accession, string expected)
        {
            Assert.Equal(expected, Call(Create(new FakeAgent()), "TransformCernerAccessionToUnformatted", accession));
        }

        [Fact]
        public void WithoutAFormatTheAccessionIsOnlyPadded()
        {
            // With another property name and an empty format, the digits are only left-padded with
            // zeros to 18 characters, the same length as the formatted results above.
            Assert.Equal("000000000000012345", Call(Create(new FakeAgent(), "other", ""), "TransformCernerAccessionToUnformatted", "12345"));
        }

        [Fact]
        public void InvokedOpenStudyIsAcknowledgedAsOpenStudy()
        {
            var agent = new FakeAgent();
            Call(Create(agent), "OnInvokePlugIn", "{\"InstanceName\":\"Main\",\"Action\":\"OpenStudy\",\"Studies\":[{\"AccessionNumber\":\"A1\"},{\"AccessionNumber\":\"A2\"}]}");

            var ack = agent.Reply("Dcm.ExternalIntegration.InvokePlugIn_ACK");
            Assert.Contains("\"AccessionNumbers\":\"A1,A2\"", ack);
            Assert.Contains("\"Action\":\"OpenStudy\"", ack);
        }

        [Fact]
        public void WithoutTheComApplicationActivationFailsAndNothingIsHeard()
        {
            var agent = new FakeAgent();
            var plugIn = Create(agent);
            // GetResult rethrows the task's own exception rather than an AggregateException; any
            // exception type passes.
            Assert.ThrowsAny<Exception>(() => plugIn.Activate().GetAwaiter().GetResult());
            Assert.Equal(PlugInStatus.Error, plugIn.GetStatus().Result);
            // Shows that no handler was registered before activation failed.
            Assert.False(agent.IsListening("Dcm.ExternalIntegration.OpenStudies"));
        }
    }
}
