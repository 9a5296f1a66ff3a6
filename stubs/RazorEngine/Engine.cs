// Stand-in for the RazorEngine package (not served): the static entry point with a default service.
using RazorEngine.Configuration;
using RazorEngine.Templating;

namespace RazorEngine
{
    public static class Engine
    {
        private static IRazorEngineService razor;

        public static IRazorEngineService Razor
        {
            get { return razor ?? (razor = RazorEngineService.Create(new TemplateServiceConfiguration())); }
        }
    }
}
