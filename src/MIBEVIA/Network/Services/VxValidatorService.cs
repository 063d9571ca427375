using System;
using System.Threading.Tasks;
using Common;
using MIBEVIA.Data;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Diagnostics;
using MIBEVIA.Exceptions;
using MIBEVIA.Messages;
using MIBEVIA.Security;
using MIBEVIA.Services.Abstract;

namespace MIBEVIA.Network.Services
{
    /// <summary>
    /// VX block validation service.
    /// </summary>
    public class VxValidatorService : ValidatorService
    {
        #region  context

        /// <inheritdoc />
        public override ICredential Credential { get; }
        /// <inheritdoc />
        public override string SchemeURI { get; }
        /// <inheritdoc />
        public override ServiceKind Kind => ServiceKind.validator;

        #endregion //context

        #region  construction

        /// <summary>
        /// Initializes a new instance of the <see cref="VxValidatorService"/> class.
        /// </summary>
        /// <param name="schemeuri">     The scheme universal resource identifier. </param>
        /// <param name="credential"> The service credential. </param>
        public VxValidatorService(string schemeuri, ICredential credential)
        {
            // No null checks here, unlike the minter service.
            SchemeURI = schemeuri;
            Credential = credential;
        } 

        #endregion //construction

        #region  boilerplate

        /// <inheritdoc />
        protected override bool ShowEvents => ClassTrace.IsTraceEnabled(typeof(VxServiceEventsTraceFlag));

        #endregion //boilerplate

        #region  override

        /// <inheritdoc />
        protected override async Task InitializeOverride()
        {
            // Initialization fails unless the registration disposition is Accepted, so a rejected
            // or pending validator never starts.
            var disposition = await ServiceRegistration();
            if (disposition != ServiceDisposition.Accepted) { throw new ServiceNotEnabledException("E5085-19: service NOT enabled (" + disposition.ToString() + ").", null); }
        }

        #endregion //override
    } // class
} // namespace
