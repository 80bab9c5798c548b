using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;

namespace clSedApi
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode]
	internal class Resource1
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					ResourceManager resourceManager = new ResourceManager("clSedApi.Resource1", typeof(Resource1).Assembly);
					resourceMan = resourceManager;
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string ContinuePrompt
		{
			get
			{
				return ResourceManager.GetString("ContinuePrompt", resourceCulture);
			}
		}

		internal static string InstallPrompt
		{
			get
			{
				return ResourceManager.GetString("InstallPrompt", resourceCulture);
			}
		}

		internal static string Reminder
		{
			get
			{
				return ResourceManager.GetString("Reminder", resourceCulture);
			}
		}

		internal static string VerifyProblem
		{
			get
			{
				return ResourceManager.GetString("VerifyProblem", resourceCulture);
			}
		}

		internal Resource1()
		{
		}
	}
}
