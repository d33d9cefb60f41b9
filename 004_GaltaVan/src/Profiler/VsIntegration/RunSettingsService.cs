using Microsoft.VisualStudio.TestWindow.Extensibility;
using GaltaVan.Diagnostics;
using GaltaVan.Profiler.Serialization;
using GaltaVan.Profiler.VsIntegration.OutOfProc;
using System.ComponentModel.Composition;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace GaltaVan.Profiler.VsIntegration
{
   }
