namespace VMware.VSphere.Management.Common
{
    using System;
    using System.ServiceModel;
    using Vim25Api;

    /// <summary>
    /// Class representing the MethodFault as a .NET exception
    /// </summary>
    public class VimException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VimException" /> class.
        /// </summary>
        public VimException()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VimException" /> class
        /// </summary>
        /// <param name="faultException">The Fault Exception returned by client</param>
        public VimException(FaultException faultException)
        {
            // Throws from GetFaultMessage or GetMethodFault if the fault carries no detail.
            this.FaultMessage = Helper.GetFaultMessage(faultException);
            this.MethodFault = Helper.GetMethodFault(faultException);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VimException" /> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public VimException(LocalizedMethodFault error)
        {
            // error must be non-null.
            this.FaultMessage = error.localizedMessage;
            this.MethodFault = error.fault;
        }

        /// <summary>
        /// Gets or sets fault Message
        /// </summary>
        public string FaultMessage { get; set; }

        /// <summary>
        /// Gets exception message.
        /// </summary>
        public override string Message
        {
            get
            {
                // Message returns null when the parameterless constructor was used.
                return this.FaultMessage;
            }
        }

        /// <summary>
        /// Gets or sets method fault
        /// </summary>
        public MethodFault MethodFault { get; set; }
    }
}
