using System.Diagnostics.CodeAnalysis;

namespace ValteFen.Core.Model;
