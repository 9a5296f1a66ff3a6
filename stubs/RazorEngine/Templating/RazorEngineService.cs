// Stand-in for the RazorEngine package (not served): the template service. A template is parsed and
// turned into a C# class by System.Web.Razor (Microsoft.AspNet.Razor), compiled with CodeDom (csc on
// Windows, mcs on Mono) and kept under its name until it is run with a model.
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Web.Razor;
using System.Web.Razor.Generator;
using Microsoft.CSharp;
using RazorEngine.Configuration;

namespace RazorEngine.Templating
{
    public interface IRazorEngineService
    {
        /// <summary>Compiles the template source and keeps it under name; throws TemplateCompilationException.</summary>
        void Compile(string templateSource, string name, Type modelType);

        /// <summary>Renders the template compiled under name with the model into writer.</summary>
        void Run(string name, TextWriter writer, Type modelType, object model);
    }

    public static class RazorEngineServiceExtensions
    {
        public static string Run(this IRazorEngineService service, string name, Type modelType, object model)
        {
            using (var writer = new StringWriter())
            {
                service.Run(name, writer, modelType, model);
                return writer.ToString();
            }
        }
    }

    public class RazorEngineService : IRazorEngineService
    {
        private const string TemplateNamespace = "RazorEngine.Dynamic";
        private readonly TemplateServiceConfiguration config;
        private readonly ConcurrentDictionary<string, Type> templates = new ConcurrentDictionary<string, Type>();

        private RazorEngineService(TemplateServiceConfiguration config)
        {
            this.config = config;
        }

        public static IRazorEngineService Create(TemplateServiceConfiguration config)
        {
            return new RazorEngineService(config);
        }

        public void Compile(string templateSource, string name, Type modelType)
        {
            using (var provider = new CSharpCodeProvider())
            {
                var className = "Template_" + Guid.NewGuid().ToString("N");
                var modelName = modelType == null ? "dynamic" : provider.GetTypeOutput(new CodeTypeReference(modelType));
                var host = new RazorEngineHost(new CSharpRazorCodeLanguage())
                {
                    DefaultNamespace = TemplateNamespace,
                    DefaultClassName = className,
                    DefaultBaseClass = typeof(TemplateBase).FullName + "<" + modelName + ">",
                    GeneratedClassContext = new GeneratedClassContext("Execute", "Write", "WriteLiteral")
                };
                foreach (var ns in config.Namespaces)
                    host.NamespaceImports.Add(ns);

                GeneratorResults generated;
                using (var reader = new StringReader(templateSource ?? string.Empty))
                    generated = new RazorTemplateEngine(host).GenerateCode(reader);

                string code;
                using (var writer = new StringWriter())
                {
                    provider.GenerateCodeFromCompileUnit(generated.GeneratedCode, writer, new CodeGeneratorOptions());
                    code = writer.ToString();
                }
                if (!generated.Success)
                    throw new TemplateCompilationException(generated.ParserErrors.Select(e => new CompilerError(name, e.Location.LineIndex + 1, e.Location.CharacterIndex + 1, "RZ", e.Message)), new CompilationData(code));

                var parameters = new CompilerParameters(References(modelType)) { GenerateInMemory = true, IncludeDebugInformation = config.Debug };
                var results = provider.CompileAssemblyFromSource(parameters, code);
                if (results.Errors.HasErrors)
                    throw new TemplateCompilationException(results.Errors.Cast<CompilerError>(), new CompilationData(code));

                templates[name] = results.CompiledAssembly.GetType(TemplateNamespace + "." + className, true);
            }
        }

        public void Run(string name, TextWriter writer, Type modelType, object model)
        {
            if (!templates.TryGetValue(name, out var type))
                throw new InvalidOperationException("No template was compiled under the name \"" + name + "\"");
            var template = (TemplateBase)Activator.CreateInstance(type);
            template.EncodedStringFactory = config.EncodedStringFactory;
            template.SetModel(model);
            template.Render(writer);
        }

        /// <summary>
        /// The generated class may use any assembly loaded here (the model's and what it names), so all
        /// loaded assemblies with a file are referenced, one per name; mscorlib the compiler adds itself.
        /// </summary>
        private static string[] References(Type modelType)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Concat(new[] { typeof(TemplateBase).Assembly, typeof(Enumerable).Assembly, typeof(Microsoft.CSharp.RuntimeBinder.Binder).Assembly, modelType?.Assembly })
                .Where(a => a != null && !a.IsDynamic && a != typeof(object).Assembly && !string.IsNullOrEmpty(a.Location));
            return assemblies.GroupBy(a => a.GetName().Name).Select(g => g.First().Location).ToArray();
        }
    }
}
