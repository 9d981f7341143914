// Stand-in for the .NET Framework's System.Design, whose web design-time classes Mono leaves
// unimplemented: a designer that renders its control as the design surface shows it.
using System;
using System.ComponentModel;
using System.IO;
using System.Web.UI.WebControls;

namespace System.Web.UI.Design
{
	public class ControlDesigner
	{
		protected Control MyControl;

		public void Initialize(IComponent component)
		{
			MyControl = (Control) component;
		}

		public virtual string GetDesignTimeHtml()
		{
			// A data-bound list with no data source is shown with a few placeholder rows.
			BaseDataList list = MyControl as BaseDataList;
			if(list != null && list.DataSource == null) {
				list.DataSource = new object[] { new object(), new object(), new object() };
				list.DataBind();
			}

			StringWriter writer = new StringWriter();
			MyControl.RenderControl(new HtmlTextWriter(writer));
			string html = writer.ToString();
			if(html.Trim() == "")
				html = "[" + MyControl.GetType().Name + " \"" + MyControl.ID + "\"]";
			return html;
		}
	}
}
