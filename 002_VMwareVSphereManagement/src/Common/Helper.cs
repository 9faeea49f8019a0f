namespace VMware.VSphere.Management.Common
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.Xml;
    using System.Xml.Serialization;
    using Vim25Api;

    /// <summary>
    /// Helper Class with common utility methods
    /// </summary>
    internal static class Helper
    {
        /// <summary>
        /// Determines whether FaultException is MethodFault or not
        /// </summary>
        /// <param name="faultException">The fault exception.</param>
        /// <returns>true/false</returns>
        public static bool IsMethodFault(this FaultException faultException)
        {
            bool isMethodFault = false;
            // Typed faults carry a deserialized Detail; untyped ones carry only raw XML that has
            // to be inspected.
            if (faultException.IsGenericFaultException())
            {
                // dynamic is used because the generic argument of FaultException<T> is not known
                // at compile time.
                object detail = ((dynamic)faultException).Detail;
                if (detail != null && detail is MethodFault)
                {
                    isMethodFault = true;
                }
            }
            else
            {
                MessageFault messageFault = faultException.CreateMessageFault();
                if (messageFault.HasDetail)
                {
                    XmlElement errorElement = messageFault.GetDetail<XmlElement>();
                    // The detail element name with "Fault" removed is looked up as a type in the
                    // Vim25Api assembly; the type only has to exist and is not checked to derive
                    // from MethodFault.
                    Type detailType = typeof(ManagedObjectReference).Assembly.GetType("Vim25Api." + errorElement.LocalName.Replace("Fault", string.Empty), false);
                    if (detailType != null)
                    {
                        isMethodFault = true;
                    }
                }
            }

            return isMethodFault;
        }

        /// <summary>
        /// Gets the method fault.
        /// </summary>
        /// <param name="faultException">The fault exception.</param>
        /// <returns>MethodFault of fault exception</returns>
        public static MethodFault GetMethodFault(this FaultException faultException)
        {
            if (faultException.IsGenericFaultException())
            {
                // Returns null when the detail is not a MethodFault.
                return ((dynamic)faultException).Detail as MethodFault;
            }
            else
            {
                // Throws if the fault has no detail, unlike IsMethodFault, which checks HasDetail
                // first; callers should check IsMethodFault beforehand.
                XmlElement errorElement = faultException.CreateMessageFault().GetDetail<XmlElement>();
                Type detailType = typeof(ManagedObjectReference).Assembly.GetType("Vim25Api." + errorElement.LocalName.Replace("Fault", string.Empty), false);

                // Not all fault details extend MethodFault. So simple cast is not possible. Deserialize fault detail.
                XmlRootAttribute xmlRootAttribute = new XmlRootAttribute($"Vim25Api.{errorElement.LocalName}");
                // An unknown element name leaves detailType null, and the XmlSerializer
                // constructor then throws.
                XmlSerializer serializer = new XmlSerializer(detailType, "urn:vim25");
                // Every "Fault" substring is removed from the XML so element names match the type
                // found above.
                using (StringReader reader = new StringReader(errorElement.OuterXml.Replace("Fault", string.Empty)))
                {
                    return serializer.Deserialize(reader) as MethodFault;
                }
            }
        }

        /// <summary>
        /// Gets the fault message.
        /// </summary>
        /// <param name="faultException">The fault exception.</param>
        /// <returns>Exception Message</returns>
        public static string GetFaultMessage(this FaultException faultException)
        {
            string message = string.Empty;
            if (!faultException.IsGenericFaultException())
            {
                message = faultException.Message;
            }
            else
            {
                // The detail is read only for typed faults, where its inner text is the message; an
                // empty inner text falls back to the exception message.
                XmlElement errorElement = faultException.CreateMessageFault().GetDetail<XmlElement>();
                message = string.IsNullOrEmpty(errorElement.InnerText) ? faultException.Message : errorElement.InnerText;
            }

            return message;
        }

        /// <summary>
        /// Determines whether FaultException is GenericFaultException or not
        /// </summary>
        /// <param name="faultException">The fault exception.</param>
        /// <returns>true/false</returns>
        public static bool IsGenericFaultException(this FaultException faultException)
        {
            Type type = faultException.GetType();
            // Only exact FaultException<T> instances count; subclasses of it are not treated as
            // generic.
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(FaultException<>);
        }

        /// <summary>
        /// Determines whether exception is retriable or not
        /// </summary>
        /// <param name="exception">The fault exception.</param>
        /// <returns>true/false</returns>
        public static bool IsRetriableException(Exception exception)
        {
            // Only timeouts are retried, including one found inside an AggregateException.
            if (FindFirstExceptionOfType<TimeoutException>(exception) != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the first exception of type.
        /// </summary>
        /// <typeparam name="T">type of exception</typeparam>
        /// <param name="e">Exception object</param>
        /// <returns>returns the exception based on type</returns>
        public static T FindFirstExceptionOfType<T>(Exception e) where T : System.Exception
        {
            AggregateException aggregateException = e as AggregateException;
            if (aggregateException != null)
            {
                // Flatten unwraps nested aggregates so deeply nested inner exceptions are found;
                // the first match in order is returned.
                IEnumerable<Exception> innerExceptions = aggregateException.Flatten().InnerExceptions;
                foreach (Exception innerException in innerExceptions)
                {
                    if (innerException is T)
                    {
                        return innerException as T;
                    }
                }
            }
            else if (e is T)
            {
                return e as T;
            }

            return null;
        }

        /// <summary>
        /// Parses the number present within the string
        /// </summary>
        /// <param name="input"> The string containing number</param>
        /// <returns> Number within the string</returns>
        internal static int ToInt(this string input)
        {
            int number;
            // Parse failure is ignored and leaves number at 0, so "abc", null and out-of-range
            // input all return 0. Thousands separators are accepted.
            int.TryParse(input, NumberStyles.Number, CultureInfo.InvariantCulture, out number);
            return number;
        }
    }
}
