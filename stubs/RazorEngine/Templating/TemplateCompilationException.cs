// Stand-in for the RazorEngine package (not served): a template that did not parse or compile.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;

namespace RazorEngine.Templating
{
    public class CompilationData
    {
        public CompilationData(string sourceCode)
        {
            SourceCode = sourceCode;
        }

        /// <summary>The C# source generated from the template; error lines refer to it.</summary>
        public string SourceCode { get; }
    }

    public class TemplateCompilationException : Exception
    {
        public TemplateCompilationException(IEnumerable<CompilerError> errors, CompilationData data)
            : base("Unable to compile template. " + string.Join(Environment.NewLine, errors.Select(e => e.ToString())))
        {
            CompilerErrors = errors.ToList().AsReadOnly();
            CompilationData = data;
        }

        public IReadOnlyList<CompilerError> CompilerErrors { get; }

        public CompilationData CompilationData { get; }
    }
}
