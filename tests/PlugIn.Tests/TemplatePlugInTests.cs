/*
 * Tests TemplatePlugInBase's Razor compiling and rendering through a subclass that exposes its
 * protected members. Templates are added one by one and then compiled together. The tests compare
 * CompileTemplates' result with the number of templates that fail to compile. Each failing
 * template moves from Templates to BadTemplates, and its exception is kept in TemplateException.
 */
using System.Collections.Generic;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using RazorEngine.Templating;
using Xunit;

namespace PlugIn.Tests
{
    public class TemplatePlugInTests
    {
        private class TemplatePlugIn : TemplatePlugInBase
        {
            /// <summary>
            /// Passes a null agent and the name Test. The activate, stop and dispose overrides do
            /// nothing, since these tests only compile and render.
            /// </summary>
            public TemplatePlugIn() : base(null, "Test") { }

            public long Compile(params RazorTemplate[] templates)
            {
                foreach (var t in templates)
                    AddTemplate(t);
                return CompileTemplates();
            }

            public string Render<T>(T data, string key) => GetContent(data, key);
            public List<RazorTemplate> Good => Templates;
            public List<RazorTemplate> Bad => BadTemplates;
            public List<System.Exception> Errors => TemplateException;
            protected override void ActivatePlugIn() { }
            protected override void StopPlugIn() { }
            protected override void DisposePlugIn() { }
        }

        [Fact]
        public void CompiledTemplateRendersStudyDataUnencoded()
        {
            var plugIn = new TemplatePlugIn();
            // The template's name is the OpenStudy key format filled with an instance and a file
            // name. Rendering looks the template up by that same key.
            var key = string.Format(XmlRazorTemplates.OpenStudy, "Inst", "File");
            Assert.Equal(0, plugIn.Compile(new RazorTemplate { Name = key, ModelType = typeof(StudyData), TemplateSource = "Accession: @Model.Studies[0].AccessionNumber" }));

            var data = new StudyData { Studies = new List<StudyInfo> { new StudyInfo { AccessionNumber = "A<1>&2" } } };
            // The <, > and & in the accession come out exactly as written, so the output is not
            // HTML-encoded.
            Assert.Equal("Accession: A<1>&2", plugIn.Render(data, key));
        }

        [Fact]
        public void TemplateThatDoesNotCompileLandsInBadTemplates()
        {
            var plugIn = new TemplatePlugIn();
            var good = new RazorTemplate { Name = "good", ModelType = typeof(StudyData), TemplateSource = "@Model.SwitchStudy" };
            var bad = new RazorTemplate { Name = "bad", ModelType = typeof(StudyData), TemplateSource = "@Model.NoSuchMember" };

            Assert.Equal(1, plugIn.Compile(good, bad));
            Assert.Equal(new[] { bad }, plugIn.Bad);
            Assert.Equal(new[] { good }, plugIn.Good);
            Assert.IsType<TemplateCompilationException>(Assert.Single(plugIn.Errors));
            // Rendering under the failed template's name gives an empty string rather than
            // throwing.
            Assert.Equal(string.Empty, plugIn.Render(new StudyData(), "bad"));
        }
    }
}
