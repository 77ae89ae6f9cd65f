// Stand-in for Windows UI Automation (UIAutomationClient), which Mono does not ship.
// It stands for a desktop that exposes no accessible windows, as Linux exposes none to it:
// the root element has no children, every search finds nothing, and FromHandle finds no element.
// Only the types and members that BrinoTo.cs uses are here.
using System;
using System.Collections;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Children = 2,
        Descendants = 4
    }

    public sealed class AutomationProperty
    {
        internal AutomationProperty()
        {
        }
    }

    public sealed class AutomationPattern
    {
        internal AutomationPattern()
        {
        }
    }

    public sealed class ControlType
    {
        public static readonly ControlType Edit = new ControlType();
        public static readonly ControlType Button = new ControlType();

        private ControlType()
        {
        }
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new Condition();
    }

    public class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
        }
    }

    public struct AutomationElementInformation
    {
        public string Name { get; }
        public string ClassName { get; }
        public int ProcessId { get; }
        public int NativeWindowHandle { get; }
        public bool IsEnabled { get; }
        public string AutomationId { get; }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly AutomationElement[] _elements;

        internal AutomationElementCollection(AutomationElement[] elements)
        {
            _elements = elements;
        }

        public IEnumerator GetEnumerator()
        {
            return _elements.GetEnumerator();
        }
    }

    public sealed class AutomationElement
    {
        public static readonly AutomationProperty ControlTypeProperty = new AutomationProperty();

        private static readonly AutomationElement Desktop = new AutomationElement();

        private AutomationElement()
        {
        }

        public static AutomationElement RootElement
        {
            get { return Desktop; }
        }

        /// <summary>
        /// Never set in this stub, so it is always the default struct: Name, ClassName and
        /// AutomationId are null and the numbers are zero, unlike UI Automation, which reads them
        /// from the element.
        /// </summary>
        public AutomationElementInformation Current { get; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            return null;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
        {
            return new AutomationElementCollection(new AutomationElement[0]);
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = null;
            return false;
        }

        public void SetFocus()
        {
        }
    }

    public sealed class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        private ValuePattern()
        {
        }

        public void SetValue(string value)
        {
            throw new InvalidOperationException("The desktop exposes no element that takes a value.");
        }
    }

    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        private InvokePattern()
        {
        }

        public void Invoke()
        {
            throw new InvalidOperationException("The desktop exposes no element that can be invoked.");
        }
    }
}
