// Stand-in for the .NET Framework's System.Design, whose web design-time classes Mono leaves
// unimplemented: the reference manager that a designer host offers as a service.
using System;

namespace System.Web.UI.Design
{
	public interface IWebFormReferenceManager
	{
		string GetRegisterDirectives();
		string GetTagPrefix(Type objectType);
		Type GetObjectType(string tagPrefix, string typeName);
	}
}
