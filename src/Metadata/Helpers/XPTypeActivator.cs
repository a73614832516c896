/*
 * Resolves a type from an assembly already loaded in the AppDomain, otherwise from one loaded by
 * partial name, and gives null when the type is not found.
 */
using System;
using System.Reflection;

namespace DevExpress.Xpo.Metadata.Helpers {
	public abstract class XPTypeActivator {
		public static Type GetType(string assemblyName, string typeName) {
			// The trailing comma makes "Foo" match "Foo, Version=..." but not "FooBar, ...".
			string shortAssemblyName = assemblyName + ",";
			Assembly assembly = null;
			foreach(Assembly ass in AppDomain.CurrentDomain.GetAssemblies()) {
				if(ass.FullName.StartsWith(shortAssemblyName)) {
					assembly = ass;
					break;
				}
			}
			if(assembly == null)
				assembly = Assembly.LoadWithPartialName(assemblyName);
			if(assembly != null)
				return assembly.GetType(typeName);
			return null;
		}
	}
}
