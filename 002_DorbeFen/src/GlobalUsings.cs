global using System;
global using System.Collections.Generic;
global using System.Collections.Immutable;
global using System.IO;
global using System.Linq;
global using System.Threading;
global using System.Threading.Tasks;
global using CSharpLogger;
global using CSharpLogger.Common;
global using Microsoft.VisualStudio;
global using Microsoft.VisualStudio.Shell;
global using Microsoft.VisualStudio.Shell.Interop;

namespace DorbeFen;

/// <summary>
/// Holds no members; the file exists only to carry namespace-wide declarations.
/// </summary>
internal class GlobalUsings
{
}
