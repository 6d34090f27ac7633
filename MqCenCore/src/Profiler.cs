using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using CyneZo;
using MqUtilsNET;

namespace MqCenCore
{
    /// <summary>
    /// Times the steps of a piece of work: Start a step, Stop the latest one; Finish logs how long
    /// each step took in all (at the Debug level).
    /// </summary>
    public class Profiler
    {
        private readonly Stack<KeyValuePair<string, Stopwatch>> _running = new Stack<KeyValuePair<string, Stopwatch>>();
        private readonly Dictionary<string, TimeSpan> _totals = new Dictionary<string, TimeSpan>();

        public void Start(string step)
        {
            _running.Push(new KeyValuePair<string, Stopwatch>(step, Stopwatch.StartNew()));
        }

        public void Stop()
        {
            if (_running.Count > 0)
            {
                KeyValuePair<string, Stopwatch> step = _running.Pop();
                _totals.TryGetValue(step.Key, out TimeSpan total);
                _totals[step.Key] = total + step.Value.Elapsed;
            }
        }

        public void Finish()
        {
            while (_running.Count > 0)
            {
                Stop();
            }
            MqEventLog.LogInformation("Profiler: " + string.Join(", ", _totals.Select(t => t.Key + " " + Math.Round(t.Value.TotalMilliseconds) + " ms")), MqEventLog.EventLogLevel.Debug);
        }
    }

    /// <summary>
    /// Values of objects' properties by name, for the importers' mappings.
    /// </summary>
    public static class ObjectPropertiesCollection
    {
        /// <summary>
        /// Whether the value is a collection (other than text).
        /// </summary>
        public static bool IsList(object value)
        {
            return value is IEnumerable && !(value is string);
        }

        /// <summary>
        /// The value of the property at the path (a.b.c) of the object; of a data row, the cell of
        /// that column; of a dictionary, the entry. Null when there is none.
        /// </summary>
        public static object GetPropValue(string path, object source)
        {
            if (source is DataRow row)
            {
                return row.Table.Columns.Contains(path) ? (row[path] is DBNull ? null : row[path]) : null;
            }
            object value = source;
            foreach (string name in (path ?? "").Split('.'))
            {
                if (value == null)
                {
                    return null;
                }
                if (value is IDictionary dictionary)
                {
                    value = dictionary.Contains(name) ? dictionary[name] : null;
                    continue;
                }
                PropertyInfo property = value.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                value = property?.GetIndexParameters().Length == 0 ? property.GetValue(value) : null;
            }
            return value;
        }

        /// <summary>
        /// The first item of the collection, null when it is empty.
        /// </summary>
        public static object FirstInCollection(object source, PropertyInfo property, object collection)
        {
            return (collection as IEnumerable)?.Cast<object>().FirstOrDefault();
        }
    }

    /// <summary>
    /// Resolves the field macros of a project's settings: %Name% gives the ID of the project's field
    /// of that name, caption or global ID; other text stays.
    /// </summary>
    public class MqFieldMacroHelper
    {
        private readonly VNProject _project;

        public MqFieldMacroHelper(VNProject project)
        {
            _project = project;
        }

        public string ResolveMacro(string text)
        {
            return Regex.Replace((text ?? "").Trim(), "%([^%]+)%", m =>
            {
                Field field = _project.Fields.GetField(m.Groups[1].Value, true) ?? _project.Fields.GetField(m.Groups[1].Value, false);
                return field == null ? m.Value : field.ID.ToString();
            });
        }
    }
}
