/*
 * Names the built-in log entry kinds and the system property keys that entries carry, such as
 * scope, timing, thread, batch size and indent.
 */
using System;

namespace CSharpLogger;

public enum SystemLogEntryKind
{
    Debug = 1,
    Warning = 2,
    Error = 3,
    EnterMethod = 4,
    LeaveMethod = 5,
    Watch = 6,
    EnterSpan = 7,
    LeaveSpan = 8
}
    
public enum SystemLogEntryProperty
{
    Kind,
    Scope,
    ExecutionTime,
    ThreadId,
    Exception,
    WatchValue,
    BatchSize,
    Indent,
    StackTrace,
    SpanId,
    SessionId
}
