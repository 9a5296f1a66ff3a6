// Stand-in for the RazorEngine package (not served): the base class of every compiled template.
using System;
using System.IO;
using RazorEngine.Text;

namespace RazorEngine.Templating
{
    public abstract class TemplateBase
    {
        private TextWriter writer;

        internal IEncodedStringFactory EncodedStringFactory { get; set; }

        internal abstract void SetModel(object model);

        internal void Render(TextWriter output)
        {
            writer = output;
            Execute();
        }

        /// <summary>The body generated from the template.</summary>
        public abstract void Execute();

        /// <summary>Writes the value of an @expression through the configured encoding.</summary>
        public virtual void Write(object value)
        {
            if (value == null)
                return;
            writer.Write((value as IEncodedString ?? EncodedStringFactory.CreateEncodedString(value)).ToEncodedString());
        }

        /// <summary>Writes template text as it is.</summary>
        public virtual void WriteLiteral(string literal)
        {
            writer.Write(literal);
        }

        /// <summary>Writes an attribute whose value holds @expressions.</summary>
        public virtual void WriteAttribute(string name, Tuple<string, int> prefix, Tuple<string, int> suffix, params AttributeValue[] values)
        {
            WriteLiteral(prefix.Item1);
            foreach (var value in values)
            {
                WriteLiteral(value.Prefix);
                if (value.Literal)
                    WriteLiteral(value.Value as string);
                else
                    Write(value.Value);
            }
            WriteLiteral(suffix.Item1);
        }
    }

    /// <summary>One part of an attribute value: template text, or the value of an @expression.</summary>
    public class AttributeValue
    {
        public string Prefix { get; private set; }
        public object Value { get; private set; }
        public bool Literal { get; private set; }

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<object, int>, bool> value)
        {
            return new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };
        }

        public static implicit operator AttributeValue(Tuple<Tuple<string, int>, Tuple<string, int>, bool> value)
        {
            return new AttributeValue { Prefix = value.Item1.Item1, Value = value.Item2.Item1, Literal = value.Item3 };
        }
    }

    public abstract class TemplateBase<T> : TemplateBase
    {
        public T Model { get; set; }

        internal override void SetModel(object model)
        {
            Model = (T)model;
        }
    }
}
