/*
 * Checks the designer manager's markup-to-HTML translation through the same two calls the editor
 * uses. Translate takes control markup plus directive text and returns rendered HTML, or an empty
 * string when parsing fails. GetError then returns the message of the most recent failure. Error
 * state carries across calls only within one test, as GetErrorReportsLastParseError relies on,
 * because xUnit builds a fresh class instance for each test.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace ELLEDEX
{
	/// <summary>
	/// Calls Translate and GetError as the editor does.
	/// </summary>
	public class TranslateTests
	{
		/// <summary>
		/// Because xUnit constructs the class anew for every test, each test gets its own manager.
		/// </summary>
		IASPNetDesignerMgr designerMgr = new ASPNetDesignerMgr();

		[Fact]
		public void TranslatesControlWithAttributes()
		{
			// The second argument is empty because the asp prefix needs no Register directive. The
			// generated ID Button1 appears as both name and id.
			string html = designerMgr.Translate("<asp:Button runat=\"server\" Text=\"Hi\" />", "");
			Assert.Equal("<input type=\"submit\" name=\"Button1\" value=\"Hi\" id=\"Button1\" />", html);
		}

		[Fact]
		public void RewritesDataGridColumnsAsTemplateColumns()
		{
			// Columns mix self-closing and open/close forms, double-quoted, single-quoted and
			// unquoted values, and whitespace-only content, so each form must parse.
			string html = designerMgr.Translate(
				"<asp:DataGrid runat=\"server\"><Columns>" +
				"<asp:BoundColumn DataField=\"Name\" HeaderText=\"Full Name\" />" +
				"<asp:ButtonColumn Text=\"Go\" HeaderText=Act />" +
				"<asp:EditCommandColumn EditText=\"Edit\" />" +
				"<asp:HyperLinkColumn HeaderText='Link' DataNavigateUrlField=\"Url\">\n</asp:HyperLinkColumn>" +
				"<asp:BoundColumn HeaderText=Qty DataField=\"Qty\"></asp:BoundColumn>" +
				"<asp:ButtonColumn Text=\"Go\"> </asp:ButtonColumn>" +
				"</Columns></asp:DataGrid>", "");
			// The header row lists each column's HeaderText in order, and columns without one
			// yield &nbsp;.
			Assert.Contains("<td>Full Name</td><td>Act</td><td>&nbsp;</td><td>Link</td><td>Qty</td><td>&nbsp;</td>", html);
			// Each of the six columns fills its cell with abc, and exactly three rows show that
			// run of six cells.
			Assert.Equal(3, Regex.Matches(html, "(<td>abc</td>){6}").Count);
		}

		/// <summary>
		/// The cases cover quoted, data-bound, spaced lower-case and valueless attributes, and the
		/// attribute placed directly before /&gt; or &gt;.
		/// </summary>
		[Theory]
		[InlineData("<asp:Label runat=\"server\" AutoPostBack=\"true\" Text=\"a\" />")]
		[InlineData("<asp:Label runat=\"server\" AutoPostBack=<%# Bind(\"x\") %> Text=\"a\" />")]
		[InlineData("<asp:Label runat=\"server\" autopostback = true Text=\"a\" />")]
		[InlineData("<asp:Label runat=\"server\" AutoPostBack Text=\"a\" />")]
		[InlineData("<asp:Label runat=\"server\" Text=\"a\" AutoPostBack=true/>")]
		[InlineData("<asp:Label runat=\"server\" Text=\"a\" AutoPostBack=true></asp:Label>")]
		public void StripsAutoPostBack(string markup)
		{
			// Label has no AutoPostBack property, so one left in would be a parse error.
			Assert.Equal("<span id=\"Label1\">a</span>", designerMgr.Translate(markup, ""));
		}

		[Fact]
		public void RegisterDirectiveAddsTagPrefix()
		{
			// The directive maps prefix x to the HtmlControls namespace so x:HtmlButton resolves;
			// an unregistered prefix fails, as the foo case below shows.
			string html = designerMgr.Translate("<x:HtmlButton runat=\"server\">Go</x:HtmlButton>",
				"<%@ Register TagPrefix=\"x\" Namespace=\"System.Web.UI.HtmlControls\" Assembly=\"System.Web\" %>");
			Assert.Equal("<button id=\"HtmlButton1\">Go</button>", html);
		}

		[Fact]
		public void GetErrorReportsLastParseError()
		{
			Assert.Equal("", designerMgr.Translate("<asp:Label runat=\"server\">", ""));
			Assert.Equal("System.Web.HttpParseException: Missing end tag </asp:Label>", designerMgr.GetError());
			// A successful translation leaves GetError empty again.
			designerMgr.Translate("<asp:Label runat=\"server\" />", "");
			Assert.Equal("", designerMgr.GetError());
		}

		[Fact]
		public void ParsesAttributesAndContent()
		{
			// Lower-case type, unquoted and hyphenated attributes, data-binding skipped, inner text.
			string html = designerMgr.Translate(
				"<asp:label runat=server ID=lbl Font-Bold=true ForeColor='Blue' ToolTip='<%# x %>'>Hi <b>you</b><%# y %></asp:label>", "");
			// ID=lbl becomes id, and Font-Bold and ForeColor become style entries, color first.
			// The data-bound ToolTip and the data-binding expression y are dropped, and literal
			// inner HTML passes through.
			Assert.Equal("<span id=\"lbl\" style=\"color:Blue;font-weight:bold;\">Hi <b>you</b></span>", html);
		}

		[Fact]
		public void ParsesPropertyTagsTemplatesAndChildControls()
		{
			string html = designerMgr.Translate(
				"<asp:DataList runat=\"server\"><ItemStyle BackColor=\"Red\" /><ItemTemplate>" +
				"<asp:Panel runat=\"server\"><asp:Label runat=\"server\" Text=\"item\" /></asp:Panel>" +
				"</ItemTemplate></asp:DataList>", "");
			// ItemStyle is a property tag and ItemTemplate holds nested controls. Three rendered
			// items each wrap the Panel's div and the Label's span in a red cell.
			Assert.Equal(3, Regex.Matches(html, "<td style=\"background-color:Red;\"><div>\\s*<span>item</span>\\s*</div></td>").Count);
		}

		[Fact]
		public void ShowsPlaceholderOrNothing()
		{
			// A Repeater renders as a bracketed placeholder with its type and ID. Markup with no
			// runat=server yields empty output and no error.
			Assert.Equal("[Repeater \"Repeater1\"]", designerMgr.Translate("<asp:Repeater runat=\"server\" />", ""));
			Assert.Equal("", designerMgr.Translate("<b>no server tag</b>", ""));
			Assert.Equal("", designerMgr.GetError());
		}

		[Theory]
		[InlineData("<foo:Bar runat=\"server\" />", "Unknown tag prefix 'foo'")]
		[InlineData("<asp:Nothing runat=\"server\" />", "Unknown server tag 'asp:Nothing'")]
		[InlineData("<asp:Panel runat=\"server\"></asp:Label>", "Unexpected end tag </asp:Label>, expected </asp:Panel>")]
		[InlineData("<asp:Button runat=\"server\" Colour=\"Red\" />", "does not have a property named 'Colour'")]
		[InlineData("<asp:DataGrid runat=\"server\"><Bogus /></asp:DataGrid>", "does not have a property named 'Bogus'")]
		[InlineData("<asp:Button runat=\"server\" Width=\"wide\" />", "Cannot set property 'Width' of type Unit to 'wide'")]
		[InlineData("<asp:DataList runat=\"server\"><ItemTemplate><asp:Foo runat=\"server\" /></ItemTemplate></asp:DataList>", "Unknown server tag 'asp:Foo'")]
		public void ReportsParseErrors(string markup, string message)
		{
			// GetError prefixes the exception type name, so the message is checked with Contains
			// rather than equality.
			Assert.Equal("", designerMgr.Translate(markup, ""));
			Assert.StartsWith("System.Web.HttpParseException: ", designerMgr.GetError());
			Assert.Contains(message, designerMgr.GetError());
		}
	}
}
