namespace VMware.VSphere.Management.Common
{
    using Polly;

    /// <summary>
    /// Options to be used by the vsphere client
    /// </summary>
    internal class ClientOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ClientOptions"/> class.
        /// </summary>
        /// <param name="retryPolicy">Retry policy to be used by the client</param>
        public ClientOptions(Policy retryPolicy)
        {
            // The policy is stored as given; a null policy is not rejected.
            this.VCenterRetryPolicy = retryPolicy;
        }

        /// <summary>
        /// Gets Policy for retrying
        /// </summary>
        public Policy VCenterRetryPolicy { get; }
    }
}
