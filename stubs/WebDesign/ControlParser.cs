// Stand-in for the .NET Framework's System.Design, whose web design-time classes Mono leaves
// unimplemented: a parser that builds one server control from its markup.
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Text.RegularExpressions;

namespace System.Web.UI.Design
{
	public sealed class ControlParser
	{
		static Regex TagRegex = new Regex("\\G<(?<end>/)?(?<name>[\\w:.-]+)(?<attrs>(?:\\s+[\\w:.-]+(?:\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|<%#.*?%>|[^\\s>\"']+))?)*)\\s*(?<empty>/)?>", RegexOptions.Singleline);
		static Regex AttrRegex = new Regex("(?<name>[\\w:.-]+)(?:\\s*=\\s*(?:\"(?<value>[^\"]*)\"|'(?<value>[^']*)'|(?<value><%#.*?%>)|(?<value>[^\\s>\"']+)))?", RegexOptions.Singleline);
		static Regex BindingRegex = new Regex("\\G<%#.*?%>", RegexOptions.Singleline);
		static Regex RegisterRegex = new Regex("<%@\\s*Register(?<attrs>.*?)%>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

		IDesignerHost DesignerHost;
		// Tag prefix to a format that gives a tag's full type name.
		Hashtable Prefixes;
		string Text;
		int Pos;

		static ControlParser()
		{
			// Mono's controls name Mono's own designers, which it leaves unimplemented.
			TypeDescriptor.AddAttributes(typeof(Control), new DesignerAttribute(typeof(ControlDesigner)));
		}

		ControlParser(IDesignerHost designerHost, Hashtable prefixes, string text)
		{
			DesignerHost = designerHost;
			Prefixes = prefixes;
			Text = text;
		}

		public static Control ParseControl(IDesignerHost designerHost, string controlText, string directives)
		{
			Hashtable prefixes = new Hashtable(StringComparer.OrdinalIgnoreCase);
			prefixes ["asp"] = "System.Web.UI.WebControls.{0}, " + typeof(Control).Assembly.FullName;
			foreach (Match m in RegisterRegex.Matches(directives ?? "")) {
				Hashtable attrs = new Hashtable(StringComparer.OrdinalIgnoreCase);
				foreach (Match a in AttrRegex.Matches(m.Groups["attrs"].Value))
					attrs [a.Groups["name"].Value] = a.Groups["value"].Value;
				prefixes [attrs["TagPrefix"]] = attrs["Namespace"] + ".{0}, " + attrs["Assembly"];
			}

			Control container = new Control();
			new ControlParser(designerHost, prefixes, controlText).ParseContent(container, null, false);
			foreach (Control c in container.Controls) {
				if(!(c is LiteralControl)) {
					container.Controls.Remove(c);
					return c;
				}
			}
			return null;
		}

		// Reads markup up to endTag into target: as its properties, else as its parsed sub-objects
		// (a control's children, or a collection's items).
		void ParseContent(object target, string endTag, bool asProperties)
		{
			string literal = "";
			while(Pos < Text.Length) {
				// In this stub, a data-binding expression in the content is dropped, and one in an
				// attribute is skipped in SetAttributes. ASP.NET's parser keeps these expressions
				// as data bindings, such as a DataBoundLiteralControl for text.
				Match m = BindingRegex.Match(Text, Pos);
				if(m.Success) {
					Pos += m.Length;
					continue;
				}
				m = TagRegex.Match(Text, Pos);
				string name = m.Groups["name"].Value;
				bool end = m.Groups["end"].Success;
				// Any tag with a prefix becomes a server control in this stub, whether or not it
				// has runat="server". ASP.NET builds a server control only for a tag marked
				// runat="server" and keeps any other tag as literal text.
				if(!m.Success || !asProperties && name.IndexOf(':') < 0 && !(end && String.Compare(name, endTag, true) == 0)) {
					literal += Text[Pos++];
					continue;
				}
				Pos += m.Length;
				AddLiteral(target, literal, asProperties);
				literal = "";
				if(end) {
					if(String.Compare(name, endTag, true) != 0)
						throw new HttpParseException("Unexpected end tag </" + name + ">" + (endTag == null ? "" : ", expected </" + endTag + ">"));
					return;
				}
				if(asProperties)
					ParseProperty(target, name, m.Groups["attrs"].Value, m.Groups["empty"].Success);
				else AddObject(target, BuildObject(name, m.Groups["attrs"].Value, m.Groups["empty"].Success));
			}
			if(endTag != null)
				throw new HttpParseException("Missing end tag </" + endTag + ">");
			AddLiteral(target, literal, asProperties);
		}

		void AddLiteral(object target, string literal, bool asProperties)
		{
			if(!asProperties && literal != "" && target is IParserAccessor)
				((IParserAccessor) target).AddParsedSubObject(new LiteralControl(literal));
		}

		void AddObject(object target, object item)
		{
			if(target is IParserAccessor)
				((IParserAccessor) target).AddParsedSubObject(item);
			// A collection such as DataGridColumnCollection is no IList, so its own Add is called.
			else target.GetType().GetMethod("Add").Invoke(target, new object[] { item });
		}

		object BuildObject(string name, string attrs, bool empty)
		{
			string prefix = name.Substring(0, name.IndexOf(':'));
			string format = (string) Prefixes[prefix];
			if(format == null)
				throw new HttpParseException("Unknown tag prefix '" + prefix + "' in <" + name + ">");
			ITypeResolutionService types = (ITypeResolutionService) DesignerHost.GetService(typeof(ITypeResolutionService));
			Type type = types.GetType(String.Format(format, name.Substring(prefix.Length + 1)), false, true);
			if(type == null)
				throw new HttpParseException("Unknown server tag '" + name + "'");

			object obj = Activator.CreateInstance(type);
			SetAttributes(obj, attrs);
			if(!empty)
				ParseContent(obj, name, !(obj is Control) || ((ParseChildrenAttribute) TypeDescriptor.GetAttributes(obj)[typeof(ParseChildrenAttribute)]).ChildrenAsProperties);
			return obj;
		}

		void ParseProperty(object target, string name, string attrs, bool empty)
		{
			PropertyDescriptor pd = FindProperty(target, name);
			if(typeof(ITemplate).IsAssignableFrom(pd.PropertyType)) {
				// The content is parsed once here so that its errors show now, and again each
				// time the template is instantiated.
				int start = Pos;
				string content = "";
				if(!empty) {
					ParseContent(new Control(), name, false);
					content = Text.Substring(start, Text.LastIndexOf('<', Pos - 1) - start);
				}
				pd.SetValue(target, new Template(new ControlParser(DesignerHost, Prefixes, content)));
				return;
			}
			object value = pd.GetValue(target);
			SetAttributes(value, attrs);
			if(!empty)
				ParseContent(value, name, !(value is ICollection));
		}

		void SetAttributes(object target, string attrs)
		{
			foreach (Match m in AttrRegex.Matches(attrs)) {
				string name = m.Groups["name"].Value;
				string value = m.Groups["value"].Value;
				if(String.Compare(name, "runat", true) == 0 || value.StartsWith("<%#"))
					continue;

				// A hyphenated name such as Font-Bold sets a sub-property.
				object obj = target;
				string [] parts = name.Split('-');
				for(int i = 0; i < parts.Length - 1; i++)
					obj = FindProperty(obj, parts[i]).GetValue(obj);
				PropertyDescriptor pd = FindProperty(obj, parts[parts.Length - 1]);
				try {
					pd.SetValue(obj, pd.Converter.ConvertFromInvariantString(value));
				} catch(Exception e) {
					throw new HttpParseException("Cannot set property '" + name + "' of type " + pd.PropertyType.Name + " to '" + value + "'", e);
				}
			}
		}

		PropertyDescriptor FindProperty(object target, string name)
		{
			PropertyDescriptor pd = TypeDescriptor.GetProperties(target).Find(name, true);
			if(pd == null)
				throw new HttpParseException("Type '" + target.GetType().FullName + "' does not have a property named '" + name + "'");
			return pd;
		}

		class Template : ITemplate
		{
			ControlParser Parser;

			public Template(ControlParser parser)
			{
				Parser = parser;
			}

			public void InstantiateIn(Control container)
			{
				Parser.Pos = 0;
				Parser.ParseContent(container, null, false);
			}
		}
	}
}
