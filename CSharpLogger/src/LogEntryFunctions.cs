/*
 * Extension helpers that build, read and format immutable LogEntry values. Entries are never
 * changed in place: every Add, With and Remove helper returns a new entry, mostly via a record
 * `with` expression. System properties are stored as ordinary name/value pairs whose name is the
 * enum member's ToString, so `SystemLogEntryProperty.ExecutionTime` is stored as "ExecutionTime"
 * and the Kind of an entry is just another property. ToLogEntryText turns an entry into one text
 * line with a timestamp, escaped title and escaped property values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using CSharpLogger.Common;

namespace CSharpLogger
{
  public static class LogEntryFunctions
  {
    /// <summary>
    /// Throws InvalidOperationException whenever TryGetSystemProperty reports failure; use
    /// TryGetSystemProperty when a missing property is an expected case.
    /// </summary>
    public static TValue GetSystemProperty<TValue>(this ImmutableList<(string Name, object Value)> properties, SystemLogEntryProperty property)
    {
      if (!properties.TryGetSystemProperty(property, out TValue result))
      {
        throw new InvalidOperationException("Property " + property.Quoted() + " not found");
      }

      return result;
    }

    /// <summary>
    /// Looks the property up by its enum name, so a custom property named "Scope" is found as the
    /// Scope system property too.
    /// </summary>
    internal static bool TryGetSystemProperty<T>(this ImmutableList<(string Name, object Value)> properties, SystemLogEntryProperty property, out T result)
    {
      return properties.TryGetPropertyValue(property.GetName(), out result);
    }

    internal static bool TryGetScope(this ImmutableList<(string Name, object Value)> properties, out string result)
    {
      return properties.TryGetSystemProperty(SystemLogEntryProperty.Scope, out result);
    }

    public static LogEntry AddThreadId(this LogEntry entry)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.ThreadId, Environment.CurrentManagedThreadId);
    }

    public static LogEntry WithSessionId(this LogEntry entry, Guid sessionId)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.SessionId, sessionId);
    }

    public static LogEntry WithExecutionTime(this LogEntry entry, TimeSpan time)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.ExecutionTime, time);
    }

    /// <summary>
    /// Check if this entry is the beginning of a method entry
    /// </summary>
    public static bool IsEnterMethod(this LogEntry entry)
    {
      return entry.IsKindOf(SystemLogEntryKind.EnterMethod);
    }

    public static string GetName(this SystemLogEntryProperty property)
    {
      return property.ToString();
    }

    public static LogEntry ToWatchEntry(this string title, object value)
    {
      return title.ToLogEntry(SystemLogEntryKind.Watch).AddSystemProperty(SystemLogEntryProperty.WatchValue, value);
    }

    /// <summary>
    /// The StackTrace is captured here, on the calling thread, and stored as an object rather than
    /// text.
    /// </summary>
    public static LogEntry AddStackTrace(this LogEntry logEntry)
    {
      var stackTrace = new StackTrace();
      return logEntry.AddSystemProperty(SystemLogEntryProperty.StackTrace, stackTrace);
    }

    public static ImmutableList<(string Name, object Value)> RemoveSystemProperty(this ImmutableList<(string Name, object Value)> properties, SystemLogEntryProperty property)
    {
      return properties.RemoveProperty(property.GetName());
    }

    public static LogEntry RemoveSystemProperty(this LogEntry entry, SystemLogEntryProperty property)
    {
      // Rebuilds the entry from title, filtered properties and DateTimeUtc instead of using
      // `with`, so the new entry carries only these three values.
      return new LogEntry(entry.Title, entry.Properties.RemoveSystemProperty(property), entry.DateTimeUtc);
    }

    public static LogEntry WithProperties(this LogEntry entry, ImmutableList<(string Name, object Value)> properties)
    {
      return entry with { Properties = properties };
    }

    /// <summary>
    /// The map receives the current property list and its result fully replaces it.
    /// </summary>
    public static LogEntry WithProperties(this LogEntry entry, Func<ImmutableList<(string Name, object Value)>, ImmutableList<(string Name, object Value)>> map)
    {
      return entry with { Properties = map(entry.Properties) };
    }


    public static LogEntry AddExecutionTime(this LogEntry entry, Stopwatch stopwatch)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.ExecutionTime, stopwatch.Elapsed);
    }

    public static LogEntry AddExecutionTime(this LogEntry entry, TimeSpan value)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.ExecutionTime, value);
    }

    public static LogEntry AddSystemProperty<TValue>(this LogEntry entry, SystemLogEntryProperty property, TValue value) => entry.AddProperty<TValue>(property.GetName(), value);
    /// <summary>
    /// When condition is false the same entry is returned untouched.
    /// </summary>
    public static LogEntry AddSystemPropertyIf<TValue>(this LogEntry entry, bool condition, SystemLogEntryProperty property, TValue value) => condition ? entry.AddProperty<TValue>(property.GetName(), value) : entry;

    public static LogEntry AddProperty<TValue>(this LogEntry entry, string name, TValue value)
    {
      // Every property helper above ends here, so all of them share SetProperty's handling of a
      // name that is already present.
      return entry.WithProperties(entry.Properties.SetProperty(name, value));
    }

    /// <summary>
    /// Do a entry and entry2 log the same entry. That case occurs if we have nested call to methods with logging.
    /// For example, a method with logging calls another method with logging.
    /// </summary>
    public static bool ContainsIdenticalEntry(this IEnumerable<LogEntry> entries, LogEntry entry)
    {
      // Entries match on Identifier alone, not on title or properties.
      return entries.Any(other => other.Identifier == entry.Identifier);
    }

    /// <summary>
    /// Apply a map (getNew) on the message part of this entry
    /// </summary>
    public static LogEntry WithMessage(this LogEntry entry, Func<string, string> getNew)
    {
      return entry with { Title = getNew(entry.Title) };
    }

    public static LogEntry WithPrefix(this LogEntry entry, string prefix)
    {
      return entry.WithMessage(message => message.AddLogPrefix(prefix));
    }

    public static string AddLogPrefix(this string message, string prefix)
    {
      // For message "Saved" and prefix "db" the result is "[db] Saved".
      return "[" + prefix + "] " + message;
    }

    public static LogEntry ToLogEntry(this string message, params (string Name, object Value)[] properties)
    {
      // With no arguments the params array is empty, giving an entry with an empty property list.
      return new LogEntry(message, properties.ToImmutableList());
    }

    public static LogEntry ToLogEntry(this string message, SystemLogEntryKind kind)
    {
      // Kind is added as a property after creation, so ToLogEntryText lists it like any other
      // property.
      return message.ToLogEntry().WithKindOf(kind);
    }

    public static LogEntry ToWarningLogEntry(this string message)
    {
      return message.ToLogEntry(SystemLogEntryKind.Warning);
    }

    public static LogEntry ToDebugLogEntry(this string message)
    {
      return message.ToLogEntry(SystemLogEntryKind.Debug);
    }

    public static LogEntry ToErrorEntry(this string message)
    {
      return new LogEntry(message).WithKindOf(SystemLogEntryKind.Error);
    }

    public static LogEntry ToErrorEntry(this string message, Exception exception)
    {
      return new LogEntry(message).WithKindOf(SystemLogEntryKind.Error).AddSystemProperty(SystemLogEntryProperty.Exception, exception);
    }

    public static LogEntry WithKindOf(this LogEntry entry, SystemLogEntryKind kind)
    {
      return entry.AddSystemProperty(SystemLogEntryProperty.Kind, kind);
    }

    public static ImmutableList<(string Name, object Value)> ExceptSystemProperties(this ImmutableList<(string Name, object Value)> properties, params SystemLogEntryProperty[] excludingProperties)
    {
      // The excluded names go into a hash set so each property is checked with one lookup.
      var excludingPropertyNames = excludingProperties.Select(property => property.GetName()).ToImmutableHashSet();
      return properties.Where(property => !excludingPropertyNames.Contains(property.Name)).ToImmutableList();
    }

    public static string ToLogEntryText(this LogEntry entry)
    {
      var buffer = new System.Text.StringBuilder();

      // The title always ends with a period, even when the entry has no properties.
      buffer.Append(entry.DateTimeUtc.ToLogEntryTextString() + ": " + entry.Title.EscapeLogEntryTitle() + ".");

      // Pairs are written in list order; for properties A and B the tail reads " A=…, B=…", with a
      // comma before every pair but the first.
      foreach (var (index, (propertyName, propertyValue)) in entry.Properties.WithIndex())
      {
        if (index > 0)
        {
          buffer.Append(",");
        }
        buffer.Append(" " + propertyName + "=" + propertyValue.ToLogEntryTextPropertyValueString());
      }

      return buffer.ToString();
    }

    public static string ToLogEntryTextPropertyValueString(this object value)
    {
      // String values are always quoted, while other values, including the text "null" used for a
      // null, are quoted only when they contain spaces.
      if (value is string valueString)
      {
        return valueString.EscapeLogEntryPropertyValue().Quoted();
      }

      return (value?.ToString() ?? "null").EscapeLogEntryPropertyValue().QuoteIfContainsSpaces();
    }

    public static string EscapeLogEntryTitle(this string title)
    {
      return Strings.EscapeCharacters(title, LogEntry.LogEntryTitleEscapeCharacters);
    }

    public static string EscapeLogEntryPropertyValue(this string value)
    {
      return Strings.EscapeCharacters(value, LogEntry.LogEntryPropertyValueEscapeCharacters);
    }

    public static string ToLogEntryTextString(this DateTime dateTime)
    {
      // Seven fractional digits keep the full DateTime tick precision, and the invariant culture
      // keeps the text the same on every machine.
      return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
    }
  }
}
