// Stand-in for the test step helpers of Microsoft.TeamFoundation.TestManagement.WebApi of the Azure
// DevOps client libraries (not served): ITestBase / TestBaseHelper read and write the steps XML of the
// "Microsoft.VSTS.TCM.Steps" field, and ParameterizedString splits a step text into its text and its
// @parameters ("'@'" stands for a plain "@").
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    public interface ITestAction
    {
        int Id { get; }
    }

    public interface ITestStep : ITestAction
    {
        ParameterizedString Title { get; set; }
        ParameterizedString ExpectedResult { get; set; }
        string Description { get; set; }
    }

    public interface ITestBase
    {
        IList<ITestAction> Actions { get; }
        ITestStep CreateTestStep();
        /// <summary>
        /// The attachment links are ignored in this stub, unlike the real TestBase, which uses them
        /// to tie attachments to the steps it loads.
        /// </summary>
        void LoadActions(string xml, IList<TestAttachmentLink> attachmentLinks);
        string GenerateXmlFromActions();
    }

    public class TestAttachmentLink
    {
    }

    public class TestBaseHelper
    {
        public ITestBase Create() => new TestBase();
    }

    /// <summary>
    /// Steps XML: &lt;steps id="0" last="N"&gt; with one &lt;step id type&gt; per step, holding the title and
    /// the expected result as two &lt;parameterizedString isformatted="true"&gt; and a &lt;description&gt;.
    /// Other actions, such as shared step references, are kept as they were read.
    /// </summary>
    internal class TestBase : ITestBase
    {
        private int lastId;

        public IList<ITestAction> Actions { get; } = new List<ITestAction>();

        public ITestStep CreateTestStep() => new TestStep(++lastId);

        public void LoadActions(string xml, IList<TestAttachmentLink> attachmentLinks)
        {
            Actions.Clear();
            lastId = 1;
            if (string.IsNullOrWhiteSpace(xml))
                return;
            var steps = XElement.Parse(xml);
            lastId = (int?)steps.Attribute("last") ?? 1;
            foreach (var element in steps.Elements())
            {
                if (element.Name == "step")
                {
                    var texts = element.Elements("parameterizedString").Select(e => e.Value).ToArray();
                    Actions.Add(new TestStep((int)element.Attribute("id"))
                    {
                        Title = new ParameterizedString(texts.ElementAtOrDefault(0)),
                        ExpectedResult = new ParameterizedString(texts.ElementAtOrDefault(1)),
                        Description = (string)element.Element("description") ?? "",
                    });
                }
                else
                {
                    Actions.Add(new OtherAction(element));
                }
                lastId = System.Math.Max(lastId, Actions.Last().Id);
            }
        }

        public string GenerateXmlFromActions()
        {
            var steps = new XElement("steps", new XAttribute("id", 0), new XAttribute("last", Actions.Select(a => a.Id).DefaultIfEmpty(lastId).Max()));
            foreach (var action in Actions)
            {
                if (action is ITestStep step)
                {
                    var expectedResult = step.ExpectedResult?.ToString() ?? "";
                    steps.Add(new XElement("step", new XAttribute("id", step.Id), new XAttribute("type", expectedResult.Length > 0 ? "ValidateStep" : "ActionStep"),
                        new XElement("parameterizedString", new XAttribute("isformatted", "true"), step.Title?.ToString() ?? ""),
                        new XElement("parameterizedString", new XAttribute("isformatted", "true"), expectedResult),
                        new XElement("description", step.Description ?? "")));
                }
                else
                {
                    steps.Add(new XElement(((OtherAction)action).Element));
                }
            }
            return steps.ToString(SaveOptions.DisableFormatting);
        }

        private class TestStep : ITestStep
        {
            public TestStep(int id)
            {
                Id = id;
            }

            public int Id { get; }
            public ParameterizedString Title { get; set; } = new ParameterizedString("");
            public ParameterizedString ExpectedResult { get; set; } = new ParameterizedString("");
            public string Description { get; set; } = "";
        }

        private class OtherAction : ITestAction
        {
            public OtherAction(XElement element)
            {
                Element = element;
            }

            public XElement Element { get; }
            public int Id => (int?)Element.Attribute("id") ?? 0;
        }
    }

    public class ParameterizedString
    {
        private static readonly Regex PartRe = new Regex(@"'@'|@(?<name>[\w-]+)");

        private readonly string m_text;
        /// <summary>Null until Parse has run.</summary>
        private ParameterizedStringPart[] m_parts;

        public ParameterizedString(string text)
        {
            m_text = text ?? "";
        }

        public override string ToString() => m_text;

        private void Parse()
        {
            var parts = new List<ParameterizedStringPart>();
            var position = 0;
            foreach (Match match in PartRe.Matches(m_text))
            {
                if (match.Index > position)
                    parts.Add(new ParameterizedStringPart(null));
                parts.Add(new ParameterizedStringPart(match.Groups["name"].Success ? match.Groups["name"].Value : null));
                position = match.Index + match.Length;
            }
            if (position < m_text.Length)
                parts.Add(new ParameterizedStringPart(null));
            m_parts = parts.ToArray();
        }
    }

    /// <summary>Either plain text or a parameter.</summary>
    public class ParameterizedStringPart
    {
        internal ParameterizedStringPart(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
        public bool IsParameter => ParameterName != null;
        /// <summary>Set for a parameter whose value is not used; the steps XML of this store has none.</summary>
        public bool IgnoreValue { get; }
    }
}
