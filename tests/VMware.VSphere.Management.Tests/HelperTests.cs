/*
 * Tests the fault-reading extension methods and VimException against typed and untyped WCF faults,
 * along with the retry predicate and the string-to-int extension. Typed faults come straight from
 * FaultException<T>. Untyped ones are built by UntypedFault, which wraps a detail XML element in a
 * MessageFault, so the helpers must find the method fault from the detail element's name. Together
 * the message assertions fix the rule: a typed fault's detail text wins when it has any, and
 * otherwise the fault reason is used.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using VMware.VSphere.Management.Common;
using Xunit;

namespace VMware.VSphere.Management.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ReadsATypedFaultException()
        {
            var fault = new Vim25Api.InvalidPowerState();
            var faultException = new FaultException<Vim25Api.InvalidPowerState>(fault, new FaultReason("The attempted operation cannot be performed in the current state (Powered on)."));

            // A FaultException<T> counts as the generic kind; the plain FaultException built for
            // the untyped cases is expected to give false.
            Assert.True(faultException.IsGenericFaultException());
            Assert.True(faultException.IsMethodFault());
            // Assert.Same requires the typed path to hand back the very Detail object that went
            // into the exception, not a re-read copy.
            Assert.Same(fault, faultException.GetMethodFault());
            // The empty detail has no inner text, so the message is the fault reason.
            Assert.Equal("The attempted operation cannot be performed in the current state (Powered on).", faultException.GetFaultMessage());

            // VimException built from the same fault must expose the same message and the same
            // fault object that the helpers return.
            var vimException = new VimException(faultException);
            Assert.Equal("The attempted operation cannot be performed in the current state (Powered on).", vimException.Message);
            Assert.Same(fault, vimException.MethodFault);
        }

        [Fact]
        public void TypedFaultMessageIsTheDetailTextWhenThereIsOne()
        {
            // The detail's file field is set, so the expected message is that text and not the
            // reason "File exists".
            var faultException = new FaultException<Vim25Api.FileAlreadyExists>(new Vim25Api.FileAlreadyExists { file = "[ds1] vm/vm.vmdk" }, new FaultReason("File exists"));

            Assert.Equal("[ds1] vm/vm.vmdk", faultException.GetFaultMessage());
        }

        [Fact]
        public void ReadsAnUntypedFaultWhoseDetailNamesAFault()
        {
            // The detail element is FileAlreadyExistsFault in urn:vim25, and the assertions
            // require it to be read back as Vim25Api.FileAlreadyExists with its file field filled
            // from the XML.
            var faultException = UntypedFault("<FileAlreadyExistsFault xmlns=\"urn:vim25\"><file>[ds1] vm/vm.vmdk</file></FileAlreadyExistsFault>");

            Assert.False(faultException.IsGenericFaultException());
            Assert.True(faultException.IsMethodFault());
            var fault = Assert.IsType<Vim25Api.FileAlreadyExists>(faultException.GetMethodFault());
            Assert.Equal("[ds1] vm/vm.vmdk", fault.file);
            // For the untyped fault the expected message is the reason, even though the detail
            // holds a file path. This is the opposite of the typed case above.
            Assert.Equal("The file already exists.", faultException.GetFaultMessage());
            Assert.Equal("The file already exists.", new VimException(faultException).Message);
        }

        [Fact]
        public void AnUntypedFaultWhoseDetailNamesNoFaultIsNotAMethodFault()
        {
            // An element name with no matching fault type must give false rather than throw.
            Assert.False(UntypedFault("<UnknownThingFault xmlns=\"urn:vim25\"/>").IsMethodFault());
        }

        [Fact]
        public void AnUntypedFaultWithoutDetailGivesItsMessage()
        {
            // With no detail at all, there is nothing to look up, and the message falls back to
            // the reason text.
            var faultException = new FaultException(new FaultReason("The session is not authenticated."));

            Assert.False(faultException.IsMethodFault());
            Assert.Equal("The session is not authenticated.", faultException.GetFaultMessage());
        }

        /// <summary>
        /// Each row pairs an exception with whether it should be retried. A TimeoutException counts
        /// even when it sits inside one or more nested AggregateExceptions, but not when it is the
        /// InnerException of a CommunicationException.
        /// </summary>
        public static TheoryData<Exception, bool> Exceptions => new TheoryData<Exception, bool>
        {
            { new TimeoutException(), true },
            { new AggregateException(new InvalidOperationException(), new TimeoutException()), true },
            { new AggregateException(new AggregateException(new TimeoutException())), true },
            { new InvalidOperationException(), false },
            { new AggregateException(new InvalidOperationException()), false },
            { new CommunicationException("down", new TimeoutException()), false },
        };

        [Theory]
        [MemberData(nameof(Exceptions))]
        public void OnlyTimeoutsAreRetriable(Exception exception, bool retriable)
        {
            Assert.Equal(retriable, Helper.IsRetriableException(exception));
        }

        /// <summary>
        /// "1,234" gives 1234, so group separators are accepted. "99999999999" is above
        /// int.MaxValue (2147483647) and gives 0, the same as text that is not a number or null.
        /// </summary>
        [Theory]
        [InlineData("42", 42)]
        [InlineData("-7", -7)]
        [InlineData("1,234", 1234)]
        [InlineData("abc", 0)]
        [InlineData(null, 0)]
        [InlineData("99999999999", 0)]
        public void ToIntParsesTheNumberOrGivesZero(string input, int expected)
        {
            // ToInt is an extension method, so calling it on a null string reaches the method
            // instead of throwing, which the null row relies on.
            Assert.Equal(expected, input.ToInt());
        }

        private static FaultException UntypedFault(string detailXml)
        {
            var document = new XmlDocument();
            document.LoadXml(detailXml);
            // The detail is written with a DataContractSerializer for XmlElement, so the element
            // itself becomes the fault detail. Every untyped fault here shares code "Server" and
            // the same reason.
            var messageFault = MessageFault.CreateFault(
                new FaultCode("Server"),
                new FaultReason("The file already exists."),
                document.DocumentElement,
                new DataContractSerializer(typeof(XmlElement)));
            return new FaultException(messageFault);
        }
    }
}
