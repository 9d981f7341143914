using System;
using System.IO;

namespace ELLEDEX
{
	/// <summary>
	/// Does the editor's part: translates the markup in the first file, with the directives in the
	/// optional second one, and prints the design-time HTML, or the parse error when there is none.
	/// </summary>
	class Program
	{
		static int Main(string [] args)
		{
			IASPNetDesignerMgr designerMgr = new ASPNetDesignerMgr();
			string directives = args.Length > 1 ? File.ReadAllText(args[1]) : "";
			string html = designerMgr.Translate(File.ReadAllText(args[0]), directives);
			if(html == "") {
				Console.Error.WriteLine(designerMgr.GetError());
				return 1;
			}
			Console.WriteLine(html);
			return 0;
		}
	}
}
