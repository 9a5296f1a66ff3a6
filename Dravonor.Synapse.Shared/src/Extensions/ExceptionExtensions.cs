/*
 * Searches and formats nested exceptions. An AggregateException fans out to every one of its inner
 * exceptions, and any other exception follows its single InnerException. Type checks compare exact
 * runtime types, so a subclass of the requested type does not match.
 */
using System;
using System.Linq;
using System.Text;

namespace Dravonor.Synapse.Shared.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Returns true when the exception, or any exception reachable through the nesting, has
        /// exactly the given type, searching depth-first.
        /// </summary>
        public static bool IsOrContains(this Exception exception, Type type)
        {
            if (exception.GetType() == type) return true;
            if (exception.GetType() == typeof (AggregateException))
            {
                return ((AggregateException) exception).InnerExceptions.Any(innerEx => IsOrContains(innerEx, type));
            }
            return exception.InnerException != null && IsOrContains(exception.InnerException, type);
        }

        /// <summary>
        /// Returns the first matching exception found depth-first, or null when none matches.
        /// Inside an aggregate, IsOrContains picks the branch and Get then descends into it.
        /// </summary>
        public static Exception Get(this Exception exception, Type type)
        {
            if (exception.GetType() == type) return exception;
            if (exception.GetType() == typeof(AggregateException))
            {
                if (((AggregateException)exception).InnerExceptions.Any(innerEx => IsOrContains(innerEx, type)))
                {
                    // When several inner exceptions contain the type, the first of them is used.
                    return
                        ((AggregateException)exception).InnerExceptions.First(innerEx => IsOrContains(innerEx, type))
                            .Get(type);
                }
                return null;
            }
            if (exception.InnerException != null) return Get(exception.InnerException, type);
            return null;
        }

        /// <summary>
        /// Exceptions can be recursively nested, by calling this method one can check all the nested Exceptions.
        /// </summary>
        public static string GetRecursiveMessages(this Exception exception, int indentation = 0)
        {
            // Each level is indented four spaces per depth and ends with a line break, so an
            // aggregate holding two exceptions yields its own message, then two lines indented
            // once.
            var messages = new StringBuilder("");
            for (int i = 0; i < indentation; i++)
            {
                messages.Append("    ");
            }
            messages.AppendLine(exception.Message);

            if (exception.GetType() == typeof(AggregateException))
            {
                foreach (var ex in ((AggregateException)exception).InnerExceptions)
                {
                    messages.Append(GetRecursiveMessages(ex, indentation +1));
                }
            }
            else if (exception.InnerException != null)
            {
                messages.Append(GetRecursiveMessages(exception.InnerException, indentation + 1));
            }
            return messages.ToString();
        }
    }
}
