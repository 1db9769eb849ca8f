// Stand-in for the OPC server program: it loads the driver plug-in and does the server's part
// and no more - prints the description, or builds a configured element tree, starts the driver,
// runs the Forms message loop so the driver's timer ticks, carries out the configured reads,
// writes and history requests and prints what comes back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using InSAT.MasterOpc.Common;
using InSAT.OPC;

namespace OpcHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "describe")
            {
                Console.WriteLine(LoadFactory(Console.Out).CreateGenerator().GetDescription());
                return 0;
            }
            if (args.Length >= 2 && args[0] == "run")
            {
                double seconds = args.Length >= 3 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 30;
                Run(args[1], seconds, Console.Out);
                return 0;
            }
            Console.Error.WriteLine("usage: OpcHost describe | OpcHost run CONFIG [seconds]");
            return 2;
        }

        /// <summary>Loads LanvoTia.dll from beside this program and makes its driver factory.</summary>
        public static IDriverFactory LoadFactory(TextWriter output)
        {
            Assembly plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanvoTia.dll"));
            System.Type type = plugin.GetTypes().First(t => typeof(IDriverFactory).IsAssignableFrom(t) && !t.IsAbstract);
            IDriverFactory factory = (IDriverFactory)Activator.CreateInstance(type, true);
            factory.Services = new Services(output);
            return factory;
        }

        /// <summary>
        /// Builds the configuration's tree, runs the driver for the given time on this thread's
        /// message loop and stops it.
        /// </summary>
        public static void Run(string configPath, double seconds, TextWriter output)
        {
            IDriverFactory factory = LoadFactory(output);
            XElement description = XDocument.Parse(factory.CreateGenerator().GetDescription()).Root;
            XElement config = XDocument.Load(configPath).Root;
            IDriver driver = factory.CreateDriver();
            Dictionary<string, IDriverItem> items = new Dictionary<string, IDriverItem>();
            Dictionary<string, XElement> descriptions = new Dictionary<string, XElement>();

            foreach (XElement element in config.Elements("Element"))
                AddElement(element, (o, c) => driver.AddChild(o, c), description, items, descriptions, output);

            List<XElement> actions = config.Elements().Where(e => e.Name != "Element").ToList();
            DateTime start = DateTime.Now;
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                double now = (DateTime.Now - start).TotalSeconds;
                foreach (XElement action in actions.Where(a => (double)a.Attribute("at") <= now).ToList())
                {
                    actions.Remove(action);
                    Execute(action, items, descriptions, output);
                }
                if (now >= seconds)
                {
                    timer.Stop();
                    driver.Stop();
                    driver.Dispose();
                    output.WriteLine("stopped");
                    Application.ExitThread();
                }
            };
            driver.Start();
            timer.Start();
            Application.Run();
        }

        /// <summary>
        /// Adds an element with every named property of its description (the first element of its
        /// kind below its parent's): the configured value, else the description's default.
        /// </summary>
        static void AddElement(XElement element, Func<IElementOptions, IItemCallback, IDriverElement> add,
            XElement scope, Dictionary<string, IDriverItem> items, Dictionary<string, XElement> descriptions, TextWriter output)
        {
            string kind = (string)element.Attribute("kind");
            string name = (string)element.Attribute("name") ?? kind;
            XElement description = scope.Descendants("Element").FirstOrDefault(e => (string)e.Attribute("kind") == kind);
            Dictionary<string, XElement> described = (description?.Elements("Property") ?? Enumerable.Empty<XElement>())
                .Where(p => p.Attribute("name") != null).ToDictionary(p => (string)p.Attribute("name"));
            Dictionary<string, object> properties = described.ToDictionary(p => p.Key,
                p => Convert((string)p.Value.Attribute("defaultValue"), (string)p.Value.Element("Type").Attribute("valueType")));
            foreach (XElement property in element.Elements("Property"))
            {
                string propertyName = (string)property.Attribute("name");
                string valueType = described.ContainsKey(propertyName) ? (string)described[propertyName].Element("Type").Attribute("valueType") : "System.String";
                properties[propertyName] = Convert((string)property.Attribute("value"), valueType);
            }
            IDriverElement created = add(new ElementOptions(kind, properties), new ItemCallback(name, output));
            if (created is IDriverItem)
            {
                items[name] = (IDriverItem)created;
                descriptions[name] = description;
            }
            foreach (XElement child in element.Elements("Element"))
                AddElement(child, created.AddChild, description ?? scope, items, descriptions, output);
        }

        static void Execute(XElement action, Dictionary<string, IDriverItem> items, Dictionary<string, XElement> descriptions, TextWriter output)
        {
            string name = (string)action.Attribute("item");
            IDriverItem item = items[name];
            switch (action.Name.LocalName)
            {
                case "Read":
                    item.Read(new Answer(name + " read", output));
                    break;
                case "Write":
                    string valueType = descriptions[name].Elements("Property").Where(p => (string)p.Attribute("standartKind") == "ValueType")
                        .Select(p => (string)p.Attribute("defaultValue")).First();
                    item.Write(Convert((string)action.Attribute("value"), valueType), new Answer(name + " write", output));
                    break;
                case "HistoryRead":
                    item.HistoryRead(Time(action, "start"), Time(action, "end"), new Answer(name + " history", output));
                    break;
                case "Advise":
                    item.Advise(Time(action, "start"), new Answer(name + " advise", output));
                    break;
                default:
                    throw new InvalidDataException("unknown action " + action.Name);
            }
        }

        static DateTime Time(XElement action, string attribute)
        {
            return DateTime.Parse((string)action.Attribute(attribute), CultureInfo.InvariantCulture).ToUniversalTime();
        }

        static object Convert(string value, string valueType)
        {
            System.Type type = System.Type.GetType(valueType, true);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        public static string Format(OpcValue value)
        {
            object v = value.Value;
            string text = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : System.Convert.ToString(v, CultureInfo.InvariantCulture);
            return string.Format("{0} (q=0x{1:X2}, {2:yyyy-MM-dd HH:mm:ss})", text, (int)value.Quality, value.Time.ToLocalTime());
        }
    }

    class Services : IServices, IDriverLogger
    {
        private readonly TextWriter _output;

        public Services(TextWriter output)
        {
            _output = output;
        }

        public IDriverLogger Logger { get { return this; } }

        public void AddMessage(string message)
        {
            lock (_output) _output.WriteLine("log: " + message);
        }

        public void AddFrame(byte[] frame, FrameKind kind, string header)
        {
            lock (_output) _output.WriteLine("frame {0}: {1} ({2} bytes)", kind, header, frame.Length);
        }
    }

    class ElementOptions : IElementOptions, IPropertyCollection
    {
        private readonly Dictionary<string, object> _properties;

        public ElementOptions(string kind, Dictionary<string, object> properties)
        {
            Kind = kind;
            _properties = properties;
        }

        public string Kind { get; }

        public IPropertyCollection Properties { get { return this; } }

        public IProperty Find(string name)
        {
            object value;
            return _properties.TryGetValue(name, out value) ? new Property(name, value) : null;
        }
    }

    class Property : IProperty
    {
        public Property(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    class ItemCallback : IItemCallback
    {
        private readonly string _name;
        private readonly TextWriter _output;

        public ItemCallback(string name, TextWriter output)
        {
            _name = name;
            _output = output;
        }

        public void OnValue(OpcValue value)
        {
            lock (_output) _output.WriteLine("value {0} = {1}", _name, Program.Format(value));
        }
    }

    /// <summary>Prints each answer that the driver gives to one request.</summary>
    class Answer : IReadAnswer, IWriteAnswer, IHistoricAdviseAnswer, IHistorianReadAnswer
    {
        private readonly string _what;
        private readonly TextWriter _output;

        public Answer(string what, TextWriter output)
        {
            _what = what;
            _output = output;
        }

        public void OnRead(OpcValue value)
        {
            lock (_output) _output.WriteLine("{0} = {1}", _what, Program.Format(value));
        }

        public void OnRead(int error)
        {
            lock (_output) _output.WriteLine("{0} error 0x{1:X8}", _what, error);
        }

        public void OnWrite(int result)
        {
            lock (_output) _output.WriteLine("{0} result 0x{1:X8}", _what, result);
        }

        public void OnRead(OpcValue[] values)
        {
            OnRead(values, false);
        }

        public void OnRead(OpcValue[] values, bool moreData)
        {
            lock (_output)
            {
                _output.WriteLine("{0}: {1} values{2}", _what, values.Length, moreData ? ", more" : "");
                foreach (OpcValue value in values)
                    _output.WriteLine("  " + Program.Format(value));
            }
        }
    }
}
