/*
 * Wraps System.Xml.Serialization for one value: the constructor keeps the value, and Serialize
 * writes it as XML text without a declaration and stores the text in Result.
 */
namespace Calratix.Serialization.Tools
{
    using System;
    using System.IO;
    using System.Text;
    using System.Xml;

    /// <summary>
    /// Turns one object into XML text; Serialize reports whether it worked and Result holds the text.
    /// </summary>
    public class XmlSerializer<T>
    {
        private readonly T _argument;

        public string Result { get; private set; }

        public XmlSerializer(T argument)
        {
            _argument = argument;
        }

        public bool Serialize()
        {
            try
            {
                // Fully qualified because this class shares the XmlSerializer name.
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
                var builder = new StringBuilder();
                using (var writer = XmlWriter.Create(new StringWriter(builder), new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, _argument);
                }
                // Read after the using block, since disposing the writer flushes its output into
                // the builder.
                Result = builder.ToString();
                return true;
            }
            catch (Exception e) when (e is InvalidOperationException || e is NotSupportedException)
            {
                // Only these two exception types are caught, leaving Result null; any other
                // exception passes to the caller.
                Result = null;
                return false;
            }
        }
    }
}
