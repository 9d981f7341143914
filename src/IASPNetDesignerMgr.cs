/*
 * Interface for COM callers: translate control markup, then read any error.
 */
namespace ELLEDEX
{
	public interface IASPNetDesignerMgr 
	{
		string Translate(string controlString, string directives);
		string GetError();
	}
}
