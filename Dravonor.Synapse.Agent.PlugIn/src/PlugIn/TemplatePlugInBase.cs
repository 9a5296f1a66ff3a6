/*
 * Gives template-driven plug-ins their own Razor engine and a simple lifecycle for their
 * templates. The constructor configures the engine with debug information, unencoded output and
 * any extra namespaces. Subclasses then queue templates with AddTemplate and call
 * CompileTemplates. That method compiles each template into the engine's cache under its name and
 * model type, and moves failures to BadTemplates along with their exceptions. GetContent and Run
 * later execute a compiled template by key, logging failures rather than throwing them.
 * IsValidFilePath is a separate check for output paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using RazorEngine;
using RazorEngine.Configuration;
using RazorEngine.Templating;
using RazorEngine.Text;

namespace Dravonor.Synapse.Agent.PlugIn
{
    public abstract class TemplatePlugInBase : PlugInBase
    {
        protected IRazorEngineService RazorEngine;

        protected long ValidTemplates { get; private set; }

        protected List<RazorTemplate> Templates = new List<RazorTemplate>();
        protected List<RazorTemplate> BadTemplates = new List<RazorTemplate>();
        protected List<Exception> TemplateException = new List<Exception>();

        protected TemplatePlugInBase(IAgent agent, string instanceName, ISet<string> namespaces = null) : base(agent, instanceName)
        {
            // Loads System.Xml.Linq into the current application domain before the engine is
            // created.
            System.Reflection.Assembly.Load("System.Xml.Linq, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            RazorEngine = Engine.Razor;
            var config = new TemplateServiceConfiguration();
            config.Debug = true;
            // RawStringFactory makes template output raw, so values written by templates are not
            // HTML-encoded.
            config.EncodedStringFactory = new RawStringFactory();

            if (namespaces != null)
            {
                foreach (var ns in namespaces)
                    config.Namespaces.Add(ns);
            }

            RazorEngine = RazorEngineService.Create(config);
        }

        protected void AddTemplate(RazorTemplate template)
        {
            Templates.Add(template);
        }

        protected long CompileTemplates()
        {
            long errorCount = 0;
            foreach (var t in Templates)
            {
                try
                {
                    // Compiles and caches the template under its name and model type, so later
                    // runs with that key reuse it.
                    RazorEngine.Compile(t.TemplateSource, t.Name, t.ModelType);
                    Trace.TraceInformation("Template \"{0}\" added successfuly", t.Name);
                }
                catch (TemplateCompilationException tce)
                {
                    // Line endings are normalised to \n and empty lines are dropped before each
                    // remaining line is numbered.
                    var lines = tce.CompilationData.SourceCode.Replace("\r\n", "\n").Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    int lineNumber = 1;
                    // Aggregate prefixes the first line outside the lambda and each later line
                    // inside it. For lines "a" and "b", the result is "Line:   1 a", a line break,
                    // then "Line:   2 b".
                    var msg = string.Format("Line: {0,3} ", lineNumber) + lines.Aggregate((workingSentence, next) => workingSentence + "\r\n" + $"Line: {++lineNumber,3} " +
                                                                                                                        next.Replace("\n", ""));
                    var msgAll = "\r\n" + msg + "\r\n";
                    foreach (var cer in tce.CompilerErrors)
                    {
                        msgAll += string.Format("Column: {0}, Line: {1} \r\n{2}: {3}\r\n{4}\r\n",
                                cer.Column,
                                cer.Line,
                                cer.IsWarning ? "Warning" : "Error",
                                cer.ErrorNumber,
                                cer.ErrorText);
                    }
                    // Counted once per template, however many compiler errors or warnings it
                    // produced.
                    errorCount++;
                    BadTemplates.Add(t);
                    TemplateException.Add(tce);
                    Trace.TraceError(msgAll);
                }
                catch (Exception e)
                {
                    errorCount++;
                    BadTemplates.Add(t);
                    TemplateException.Add(e);
                    Trace.TraceError("Failed to load template \"{0}\", the error is \r\n{1}", t.Name, e.Message);
                }
            }

            // Failed templates are removed after the loop, because removing from Templates while
            // enumerating it would throw.
            foreach (var t in BadTemplates)
            {
                Templates.Remove(t);
            }
            return errorCount;
        }

        protected string GetContent<T>(T data, string templateKey)
        {
            try
            {
                // typeof(T) is the static type of data, and together with templateKey it names the
                // cached template to run. Any failure is logged and gives an empty string, which
                // looks the same as a template that renders nothing.
                return RazorEngine.Run(templateKey, typeof(T), data);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return string.Empty;
            }
        }

        protected void Run<T>(T data, string templateKey)
        {
            try
            {
                // Executes the template the same way as GetContent, but discards the rendered
                // text.
                RazorEngine.Run(templateKey, typeof(T), data);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
            }
        }

        public bool IsValidFilePath(string path)
        {
            bool valid = true;
            string fileName;
            try
            {
                // When Path.GetFileName throws ArgumentException, the check ends at once.
                // Otherwise every later check still runs, and each failure is logged before the
                // result is returned.
                fileName = Path.GetFileName(path);
            }
            catch (ArgumentException)
            {
                Trace.TraceError("Path " + path + " contains invalid character for " + DisplayName);
                return false;
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                Trace.TraceError("Path " + path + " contains no file name for " + DisplayName);
                valid = false;
            }

            // Example: "C:\" gives an empty file name and a null directory, so both errors are
            // logged. "report.xml" has a file name but an empty directory, so it is also rejected.
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                Trace.TraceError("Path " + path + " contains no directory for " + DisplayName);
                valid = false;
            }

            foreach (var c in Path.GetInvalidPathChars())
            {
                // directory can be null, as for a root path, so it is tested before searching.
                if (directory != null && directory.Contains(c))
                {
                    Trace.TraceError("Path " + path + " contains invalid character in directory for " + DisplayName);
                    valid = false;
                    break;
                }
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                if (fileName != null && fileName.Contains(c))
                {
                    Trace.TraceError("Path " + path + " contains invalid character in fine name for " + DisplayName);
                    valid = false;
                    break;
                }
            }

            return valid;
        }
    }
}
