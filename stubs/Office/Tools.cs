// Stand-in for the Office add-in runtime (Microsoft.Office.Tools, Microsoft.Office.Tools.Outlook,
// Microsoft.VisualStudio.Tools.Applications.Runtime): what the add-in's designer file uses, and
// the entry point through which a host starts and stops an add-in.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class StartupObjectAttribute : Attribute
	{
		public StartupObjectAttribute(int order) { }
	}

	/// <summary>What a host calls to start and stop an add-in.</summary>
	public interface IEntryPoint
	{
		void Initialize();
		void InitializeDataBindings();
		void FinishInitialization();
		void OnShutdown();
	}

	/// <summary>The document's data cache; a host without one hands in none.</summary>
	public interface ICachedDataHost
	{
		bool IsCacheInitialized { get; }
		void FillCachedData(object hostItem);
		void StartCaching(object hostItem, string memberName);
		void StopCaching(object hostItem, string memberName);
		bool IsCached(object hostItem, string memberName);
		bool NeedsFill(object hostItem, string memberName);
	}
}

namespace Microsoft.Office.Tools
{
	using Microsoft.VisualStudio.Tools.Applications.Runtime;

	/// <summary>
	/// This holds no task panes here and its members do nothing, unlike Office's collection, which
	/// adds, removes and disposes panes.
	/// </summary>
	public class CustomTaskPaneCollection : IDisposable
	{
		public void BeginInit() { }
		public void EndInit() { }
		public void Dispose() { }
	}

	public abstract class AddInBase : IEntryPoint
	{
		private readonly IServiceProvider serviceProvider;

		protected AddInBase(IServiceProvider serviceProvider) { this.serviceProvider = serviceProvider; }

		public event EventHandler Startup;
		public event EventHandler Shutdown;

		protected ICachedDataHost DataHost { get { return serviceProvider.GetService(typeof(ICachedDataHost)) as ICachedDataHost; } }

		public void BeginInit() { }
		public void EndInit() { }

		protected T GetHostItem<T>(Type type, string primaryCookie) { return (T)serviceProvider.GetService(type); }

		protected virtual void Initialize() { }
		protected virtual void InitializeDataBindings() { }
		protected virtual void FinishInitialization() { }
		protected virtual void OnStartup() { Startup?.Invoke(this, EventArgs.Empty); }
		protected virtual void OnShutdown() { Shutdown?.Invoke(this, EventArgs.Empty); }

		void IEntryPoint.Initialize() { Initialize(); }
		void IEntryPoint.InitializeDataBindings() { InitializeDataBindings(); }
		void IEntryPoint.FinishInitialization() { FinishInitialization(); }
		void IEntryPoint.OnShutdown() { OnShutdown(); }
	}
}

namespace Microsoft.Office.Tools.Outlook
{
	public class Factory
	{
		public CustomTaskPaneCollection CreateCustomTaskPaneCollection(IServiceProvider serviceProvider, object container, string primaryCookie, string identifier, object containerComponent)
		{
			return new CustomTaskPaneCollection();
		}
	}

	public abstract class OutlookAddInBase : AddInBase
	{
		protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier) : base(serviceProvider) { }
	}
}
