/*
 * Checks that a descriptor nested through ExtendedXml survives serialization. The inner descriptor
 * must appear as a child element of the outer one, and parameters at both levels must read back,
 * including a value with markup characters.
 */
using Xunit;

using MessageTypeDescriptor = Sage.Messaging.MessageTypeDescriptor;


namespace ServiceHostClient.Tests
{
    public sealed class MessageTypeDescriptorTests
    {
        [Fact]
        public void XmlGivesBackTheIdTheParametersAndTheNestedMessage()
        {
            MessageTypeDescriptor inner = new MessageTypeDescriptor("Inner.Id");
            inner["Text"] = "a <b> & \"c\"";
            MessageTypeDescriptor outer = new MessageTypeDescriptor("Outer.Id");
            outer["Origin"] = "here";
            // inner.Xml carries no XML declaration, which lets it be embedded raw.
            outer.ExtendedXml = inner.Xml;

            Assert.NotNull(Messages.Find(outer.Xml, "/MessageTypeDescriptor[@Id='Outer.Id']/ExtendedXml/MessageTypeDescriptor[@Id='Inner.Id']"));
            Assert.Equal("here", Messages.Parameter(outer.Xml, "Outer.Id", "Origin"));
            Assert.Equal("a <b> & \"c\"", Messages.Parameter(outer.Xml, "Inner.Id", "Text"));
        }
    }
}
