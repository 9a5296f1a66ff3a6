// Stand-in for the RazorEngine package (not served): how template output values are encoded.
using System.Net;

namespace RazorEngine.Text
{
    public interface IEncodedString
    {
        string ToEncodedString();
    }

    public interface IEncodedStringFactory
    {
        IEncodedString CreateEncodedString(string value);
        IEncodedString CreateEncodedString(object value);
    }

    /// <summary>A value written as it is.</summary>
    public class RawString : IEncodedString
    {
        private readonly string value;

        public RawString(string value) { this.value = value; }

        public string ToEncodedString() { return value ?? string.Empty; }

        public override string ToString() { return ToEncodedString(); }
    }

    /// <summary>Writes values without HTML encoding.</summary>
    public class RawStringFactory : IEncodedStringFactory
    {
        public IEncodedString CreateEncodedString(string value) { return new RawString(value); }

        public IEncodedString CreateEncodedString(object value) { return new RawString(value?.ToString()); }
    }

    /// <summary>Writes values HTML-encoded (the default).</summary>
    public class HtmlEncodedStringFactory : IEncodedStringFactory
    {
        public IEncodedString CreateEncodedString(string value) { return new RawString(WebUtility.HtmlEncode(value)); }

        public IEncodedString CreateEncodedString(object value)
        {
            return value as IEncodedString ?? CreateEncodedString(value?.ToString());
        }
    }
}
