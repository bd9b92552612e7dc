#pragma warning disable
using Google.Hpe.Utils;
using Google.Play.Games.Logging;
using Google.Play.Games.OmahaInteg;
using Google.Play.Games.Service.OmahaUpdate;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Jab {
	/// <summary>Specifies the class as service provider for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class ServiceProviderAttribute : System.Attribute {
		public System.Type[] RootServices { get; set; }
	}
	/// <summary>Specifies the class as module for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class ServiceProviderModuleAttribute : System.Attribute {
	}
	/// <summary>Imports a module for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class ImportAttribute : System.Attribute {
		public ImportAttribute(System.Type moduleType) { ModuleType = moduleType; }
		public System.Type ModuleType { get; }
	}
	/// <summary>Marks the implementation type as a singleton dependency of the service type for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class SingletonAttribute : System.Attribute {
		public SingletonAttribute(System.Type serviceType) { ServiceType = serviceType; }
		public SingletonAttribute(System.Type serviceType, System.Type implementationType) { ServiceType = serviceType; ImplementationType = implementationType; }
		public System.Type ServiceType { get; }
		public string Name { get; set; }
		public System.Type ImplementationType { get; }
		public string Instance { get; set; }
		public string Factory { get; set; }
	}
	/// <summary>Marks the implementation type as a transient dependency of the service type for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class TransientAttribute : System.Attribute {
		public TransientAttribute(System.Type serviceType) { ServiceType = serviceType; }
		public TransientAttribute(System.Type serviceType, System.Type implementationType) { ServiceType = serviceType; ImplementationType = implementationType; }
		public System.Type ServiceType { get; }
		public string Name { get; set; }
		public System.Type ImplementationType { get; }
		public string Factory { get; set; }
	}
	/// <summary>Marks the implementation type as a scoped dependency of the service type for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Interface, AllowMultiple = true, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class ScopedAttribute : System.Attribute {
		public ScopedAttribute(System.Type serviceType) { ServiceType = serviceType; }
		public ScopedAttribute(System.Type serviceType, System.Type implementationType) { ServiceType = serviceType; ImplementationType = implementationType; }
		public System.Type ServiceType { get; }
		public string Name { get; set; }
		public System.Type ImplementationType { get; }
		public string Factory { get; set; }
	}
	/// <summary>Marks the parameter as accepting named services for dependency injection</summary>
	[System.AttributeUsage(System.AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
	[global::System.CodeDom.Compiler.GeneratedCode("Jab", null)]
	internal class FromNamedServicesAttribute : System.Attribute {
		public FromNamedServicesAttribute(string name) { Name = name; }
		public string Name { get; set; }
	}
	[GeneratedCode("Jab", null)]
	internal static class JabHelpers {
		public static InvalidOperationException CreateServiceNotFoundException<T>(string name = null)
			=> CreateServiceNotFoundException(typeof(T), name);

		public static InvalidOperationException CreateServiceNotFoundException(Type type, string name = null)
			=> new(
				name != null
					? string.Format("Service with type {0} and name {1} not registered", type, name)
					: string.Format("Service with type {0} not registered", type));
	}
}
namespace Google.Play.Games.Service.OmahaUpdate {
	public sealed class NoOpOmahaUpdateService : IOmahaUpdateService {
		private static readonly Logger _log = Logger.ForEnclosingType();
		public IAsyncEnumerable<OmahaUpdateState> UpdateAsync(string targetVersion, InstallVariant targetVariant, CancellationToken ct = default) {
			_log.Info($"Not executing update; not Omaha managed.");
			return AsyncEnumerable.Empty<OmahaUpdateState>();
		}
		public Task<int> EnableAutoUpdateAsync(bool enable, CancellationToken ct = default) {
			_log.Info($"Not enabling auto update; not Omaha managed.");
			return Task.FromResult(0);
		}
		public IAsyncEnumerable<OmahaUpdateState> CheckForUpdateAsync(InstallVariant targetVariant, CancellationToken ct = default) {
			_log.Info($"Not executing check for update; not Omaha managed.");
			return AsyncEnumerable.Empty<OmahaUpdateState>();
		}
		public IAsyncEnumerable<OmahaUpdateState> ObserveExistingUpdateAsync(InstallVariant targetVariant, CancellationToken ct) {
			_log.Info($"Not observing existing update (if it exists); not Omaha managed.");
			return AsyncEnumerable.Empty<OmahaUpdateState>();
		}
		public bool TryFetchApValue(out ApValue apValue) {
			_log.Info($"Not fetching ap value; not Omaha managed.");
			apValue = null;
			return false;
		}
		public string FetchStagedVersion() {
			_log.Info($"Not fetching staged version; not Omaha managed.");
			return String.Empty;
		}
	}
	public readonly record struct OmahaCommandIntent {
		private InstallVariant TargetVariant { get; init; }
		private string TargetVersion { get; init; }
		public static OmahaCommandIntent ForCheck(InstallVariant targetVariant) => new() { TargetVariant = targetVariant };
		public static OmahaCommandIntent ForUpdate(string targetVersion, InstallVariant variant) => new() { TargetVariant = variant, TargetVersion = targetVersion };

		public IAsyncEnumerable<OmahaUpdateState> Start(IOmahaUpdateService service, CancellationToken ct) => string.IsNullOrEmpty(TargetVersion)
			? service.CheckForUpdateAsync(TargetVariant, ct)
			: service.UpdateAsync(TargetVersion, TargetVariant, ct);
	}
}
