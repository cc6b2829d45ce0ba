/*
 * Sets out the contracts for sending a message to targets through a channel, either synchronously
 * with a string reply or posted with the reply handed to a sink. ITargetCache adds and removes
 * targets, either under a message id or without one. MessageTypeDescriptor builds the message
 * itself: an id, named string parameters and optional raw nested XML, rendered on each read as one
 * MessageTypeDescriptor element.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Xml;


namespace Sage.Messaging
{
    public interface IMessageChannel
    {
        string SendMessage(string messageTypeDescriptorAsXml,
                           object argument);

        void PostMessage(string messageTypeDescriptorAsXml,
                         object argument,
                         IPostMessageReturn messageResponseSink);
    }

    public interface IPostMessageReturn
    {
        void MessageReturn(string returnValue);
    }

    public interface IMessageTarget
    {
        void HandleMessage(string messageTypeDescriptorAsXml,
                           object argument);
    }

    public interface IMessageTargetWithReturn
    {
        string HandleMessage(string messageTypeDescriptorAsXml,
                             object argument);
    }

    public interface ITargetCache
    {
        void AddRunningTarget(string msgId,
                              Object target);

        void RemoveRunningTarget(string msgId,
                                 Object target);

        void RemoveRunningTargets(string msgId);

        void AddUniversalTarget(Object target);

        void RemoveUniversalTarget(Object target);

        void RemoveUniversalTargets();
    }

    /// <summary>
    /// Parameters come out in the XML in the order they were first set, because ListDictionary
    /// enumerates in insertion order. Setting a name again replaces its value without moving it.
    /// </summary>
    public class MessageTypeDescriptor
    {
        #region Constructor(s).

        public MessageTypeDescriptor(string messageId)
        {
            this._messageId  = messageId;
            this._parameters = new ListDictionary();
        }
        #endregion Constructor(s).

        #region Properties.

        public string this[string name]
        {
            get
            {
                // A name that was never set gives null, and ListDictionary throws
                // ArgumentNullException for a null name.
                return (this._parameters[name] as string);
            }
            set
            {
                // Assigning null stores a null value; it does not remove the entry.
                this._parameters[name] = value;
            }
        }

        public string ExtendedXml
        {
            get
            {
                return this._extendedXml;
            }
            set
            {
                // Stored as given and not checked. Xml writes it unescaped inside an ExtendedXml
                // element, so it must be well-formed XML on its own for the result to parse, for
                // example another descriptor's Xml.
                this._extendedXml = value;
            }
        }

        public string Xml
        {
            get
            {
                // Rebuilt on every read, so parameters set later appear in the next result.
                XmlWriterSettings settings = new XmlWriterSettings();
                // Without a declaration, the output can itself be embedded as another descriptor's
                // ExtendedXml.
                settings.OmitXmlDeclaration = true;

                StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture);
                using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
                {
                    writer.WriteStartElement("MessageTypeDescriptor");
                    // The writer escapes the id, the names and the values as attributes. For
                    // example, id X with Text=hi gives <MessageTypeDescriptor Id="X"><Parameter
                    // Name="Text" Value="hi" /></MessageTypeDescriptor>.
                    writer.WriteAttributeString("Id", this._messageId);
                    foreach (DictionaryEntry parameter in this._parameters)
                    {
                        writer.WriteStartElement("Parameter");
                        writer.WriteAttributeString("Name", (string)parameter.Key);
                        writer.WriteAttributeString("Value", (string)parameter.Value);
                        writer.WriteEndElement();
                    }
                    if (this._extendedXml != null)
                    {
                        writer.WriteStartElement("ExtendedXml");
                        writer.WriteRaw(this._extendedXml);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                // Read only after the using block, because disposing the writer flushes its output
                // into stringWriter.
                return stringWriter.ToString();
            }
        }
        #endregion Properties.

        #region Member vars.

        private string         _messageId;

        private ListDictionary _parameters;

        private string         _extendedXml;
        #endregion Member vars.
    }
}
