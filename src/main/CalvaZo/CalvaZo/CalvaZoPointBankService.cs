/*
 * Adapts a points-bank interface to a remote REST points provider. Each public entry point either
 * calls the provider over HTTP or returns a not-implemented status. Methods taking an
 * ImplementationDataObject unpack MethodData, appData and iEvent, pass them to a typed overload,
 * and turn any exception into a process-failure status. The working overloads (account info,
 * demographics, balance, redeem, return) share one chain: store the caller's event, build a
 * fallback result, validate, build a provider request, call the provider with Basic authentication
 * and a configurable timeout, then map the reply or the provider's error code onto a
 * ServiceStatus. Statuses come from pipe-separated ErrorFields strings parsed by PopulateStatus
 * and GetStatusCodeFromErrorMessage, and the marsEvent and providerEvent fields are instance state
 * overwritten on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Web;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;

using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;

namespace CalvaZo
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a host in another AppDomain can call an instance through
    /// a proxy. Every log entry records the AppDomain's FriendlyName as its source. Per-call state
    /// lives in fields, so the helpers of a call only see the event stored by the most recent typed
    /// overload.
    /// </summary>
    [Serializable]
    public class CalvaZoPointBankService : MarshalByRefObject, MarsFramework.Interfaces.IPointsBankImpl
    {
        #region Private Variables
        /// <summary>
        /// Event handed in by the caller of the latest typed overload. Validation failures,
        /// not-implemented results and process failures are logged against it, and it becomes the
        /// parent of each provider event.
        /// </summary>
        private Maritz.MMS.Entities.Performance.Interfaces.IEvent marsEvent;
        /// <summary>
        /// Child event for the current outbound HTTP exchange. InitializeProviderEvent replaces it
        /// at the start of each Invoke method, and UpdateProviderEvent closes it with Complete or
        /// Failure, so it times one exchange only.
        /// </summary>
        private Maritz.MMS.Entities.Performance.Interfaces.IEvent providerEvent;
        /// <summary>
        /// Set by Dispose(bool) so the body of a dispose runs its flag change once, however many
        /// times Dispose is called.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// One JavaScriptSerializer serves every Invoke method. It turns the response text read by
        /// ReadAsAsync into the typed provider response or ErrorResponse objects.
        /// </summary>
        private System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
        #endregion
        #region Constructor
        public CalvaZoPointBankService()
		{
            // ORs TLS 1.1 and 1.2 into the process-wide ServicePointManager setting and keeps any
            // protocols already enabled. The setting is static, so constructing any instance
            // changes it for every HTTP connection in the AppDomain. It must be in place before
            // the first request is sent.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
		}
        #endregion
        #region <IPointsBankImplementation Implementation>

        //Get Participant Account Information
        /// <summary>
        /// AccountInfo
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult AccountInfo(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                // MethodData is cast with as, so a payload of another type arrives as null.
                // InitializeAccountInfoResponse accepts that null, but the validator then
                // dereferences it, and the NullReferenceException ends in the catch below as
                // PROCESS_FAILURE.
                accountInfoResponse = this.AccountInfo(data.MethodData as Maritz.MMS.Entities.PointsBank.ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception accountInfoEx)
            {
                if (accountInfoResponse == null)
                {
                    // The typed call threw before its result could be assigned, so a fresh result
                    // is created to carry the failure status back to the caller.
                    accountInfoResponse = new Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult();
                }
                // These three keys are substitution markers for PopulateStatus. Each occurrence of
                // a key in the PROCESS_FAILURE detail template is replaced by its value and braces
                // are then stripped. The ErrorCode value is the numeric code of PROCESS_FAILURE
                // itself, so the detail text can quote its own code.
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                // The exception is not rethrown. The caller always receives a result object, and
                // only its status shows that the call failed.
                accountInfoResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                // Logged at Critical against marsEvent. If data itself is null, the exception
                // occurs before the typed overload runs, and marsEvent still holds whatever an
                // earlier call stored.
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, accountInfoEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return accountInfoResponse;
        }

        /// <summary>
        /// This method is used to cancel points transactions pending to be processed
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult CancelPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult cancelPointsResponse = null;
            try
            {
                // Routes to the stub overload, which only reports NOT_IMPLEMENTED. This catch
                // handles a failure while building that status or writing its log entry.
                cancelPointsResponse = this.CancelPoints(data.MethodData as Maritz.MMS.Entities.PointsBank.CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception cancelPointsEx)
            {
                if (cancelPointsResponse == null)
                {
                    cancelPointsResponse = new Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                cancelPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                // Same Critical log as the other wrappers. The exception object is attached so the
                // stack trace of the failing helper is recorded.
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, cancelPointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return cancelPointsResponse;
        }

        /// <summary>
        /// Used to check the participant demogrpahic details from remote API
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.DemographicsSearchResult Demographics(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.DemographicsSearchResult getDemographicResult = null;
            try
            {
                // Same unpacking as AccountInfo. A null or wrongly typed identity passes
                // InitializeDemographicsResponse, then throws in ValidateDemographicsRequest and
                // ends here as PROCESS_FAILURE.
                getDemographicResult = this.Demographics(data.MethodData as Maritz.MMS.Entities.PointsBank.ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception demographicsEx)
            {
                if (getDemographicResult == null)
                {
                    getDemographicResult = new Maritz.MMS.Entities.PointsBank.DemographicsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                // The status is built from the PROCESS_FAILURE template with the three markers
                // filled in. Any participant data the typed call might have built is lost, because
                // a new result replaced it.
                getDemographicResult.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, demographicsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return getDemographicResult;
        }

        /// <summary>
        /// This method is used to get the Participant Point balance of a package from.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult PointBalance(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult pointBalanceResponse = null;
            try
            {
                // A balance request follows the same path. Any exception thrown by validation,
                // request building or result mapping is turned into PROCESS_FAILURE here, because
                // the typed overload only rethrows.
                pointBalanceResponse = this.PointBalance(data.MethodData as Maritz.MMS.Entities.PointsBank.ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception pointBalanceEx)
            {
                if (pointBalanceResponse == null)
                {
                    pointBalanceResponse = new Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                pointBalanceResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, pointBalanceEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return pointBalanceResponse;
        }

        /// <summary>
        /// Used to redeemption of point against regular sales order
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult RedeemPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult redeemPointsResponse = null;
            try
            {
                // Only exceptions other than the order-id format error reach this catch. The typed
                // RedeemPoints already turns a FormatException with the standard message into
                // DATA_VALIDATION_ERROR and returns normally.
                redeemPointsResponse = this.RedeemPoints(data.MethodData as Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception redeemPointsEx)
            {
                if (redeemPointsResponse == null)
                {
                    redeemPointsResponse = new Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                redeemPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, redeemPointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// Used to cancel redeemption of point against regular sales order
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult ReturnPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult returnPointsResponse = null;
            try
            {
                returnPointsResponse = this.ReturnPoints(data.MethodData as Maritz.MMS.Entities.PointsBank.ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception returnPointsEx)
            {
                // Here the result is created without a null test, with the same effect, because
                // the throwing call never assigned one. A malformed
                // originalTransactionReferenceCode (Guid.Parse) or order id (Convert.ToInt64)
                // surfaces here as PROCESS_FAILURE, since the typed ReturnPoints has no handler
                // for format errors.
                returnPointsResponse = new Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult();
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                returnPointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, returnPointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return returnPointsResponse;
        }

        /// <summary>
        /// Used to issue point outside point sales process
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult IssuePoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult issuePointsResponse = null;
            try
            {
                // Delegates to a stub that returns NOT_IMPLEMENTED without contacting the
                // provider.
                issuePointsResponse = this.IssuePoints(data.MethodData as Maritz.MMS.Entities.PointsBank.IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception issuePointsEx)
            {
                if (issuePointsResponse == null)
                {
                    issuePointsResponse = new Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                issuePointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, issuePointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return issuePointsResponse;
        }

        /// <summary>
        /// Used to reverse point issued to a participant for a specific event and reason
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult ReversePoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult reversePointsResponse = null;
            try
            {
                // Delegates to the reversal stub, which reports NOT_IMPLEMENTED and makes no HTTP
                // call.
                reversePointsResponse = this.ReversePoints(data.MethodData as Maritz.MMS.Entities.PointsBank.ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception reversePointsEx)
            {
                if (reversePointsResponse == null)
                {
                    reversePointsResponse = new Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                reversePointsResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, reversePointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return reversePointsResponse;
        }

        /// <summary>
        /// This method is used to get the participants Point transaction history.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.TransactionSearchResult TransactionHistory(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.TransactionSearchResult transactionHistoryResponse = null;
            try
            {
                // The history stub returns NOT_IMPLEMENTED and no transactions. This wrapper only
                // adds the conversion of an exception into PROCESS_FAILURE.
                transactionHistoryResponse = this.TransactionHistory(data.MethodData as Maritz.MMS.Entities.PointsBank.TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception transactionHistoryEx)
            {
                if (transactionHistoryResponse == null)
                {
                    transactionHistoryResponse = new Maritz.MMS.Entities.PointsBank.TransactionSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                transactionHistoryResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, transactionHistoryEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return transactionHistoryResponse;
        }

        /// <summary>
        /// Put the participant account on hold
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult HoldPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult holdPointResponse = null;
            try
            {
                // The hold stub reports NOT_IMPLEMENTED and leaves the account unchanged.
                holdPointResponse = this.HoldPoints(data.MethodData as Maritz.MMS.Entities.PointsBank.HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception holdPointsEx)
            {
                if (holdPointResponse == null)
                {
                    holdPointResponse = new Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                holdPointResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, holdPointsEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return holdPointResponse;
        }

        /// <summary>
        /// Used to check if the points bank system up or not
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult ServiceStatusCheck(MarsFramework.Entities.ImplementationDataObject data)
        {
            Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult serviceStatusCheckResponse = null;
            try
            {
                // The status-check stub never probes the provider, so this call never reports on
                // provider availability.
                serviceStatusCheckResponse = this.ServiceStatusCheck(data.MethodData as Maritz.MMS.Entities.PointsBank.ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception serviceStatusCheckEx)
            {
                if (serviceStatusCheckResponse == null)
                {
                    serviceStatusCheckResponse = new Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult();
                }
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("ExternalServiceCallName", "CalvaZo");
                parameters.Add("ErrorCode", Convert.ToString(GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE)));
                parameters.Add("ErrorDescription", "ProcessingError");
                serviceStatusCheckResponse.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, serviceStatusCheckEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return serviceStatusCheckResponse;
        }

        /// <summary>
        /// Used to get the CalvaZo account information for a given participant
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult AccountInfo(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                // Must come first: the validation log entries and InitializeProviderEvent read
                // this field, and the provider event takes it as its parent.
                this.marsEvent = iEvent;
                // This result holds the caller's identity and is returned when validation fails.
                // On the success path it is replaced by the new object ProcessAccountInfoResponse
                // builds.
                accountInfoResponse = this.InitializeAccountInfoResponse(participantIdentity);
                Maritz.MMS.Entities.Core.ServiceStatus validationStatus = ValidateAccountInfoRequest(participantIdentity);
                ProviderObjects.AccountInfoRequest calvaZoAccountInfoRequest;
                // Both sides parse the leading number of a pipe-separated ErrorFields string (int
                // in PopulateStatus, long in GetStatusCodeFromErrorMessage), so a status built
                // from SUCCESS compares equal.
                if (validationStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    calvaZoAccountInfoRequest = this.BuildAccountInfoRequest(participantIdentity, appData);
                    accountInfoResponse = this.ProcessAccountInfoResponse(calvaZoAccountInfoRequest);
                }
                else
                {
                    // A failed validation skips the HTTP call entirely, and the caller gets
                    // PARTICIPANT_ERROR with its own identity echoed back.
                    accountInfoResponse.status = validationStatus;
                }
            }
            catch
            {
                // Rethrows with the original stack. The ImplementationDataObject wrapper is where
                // exceptions become statuses.
                throw;
            }
            return accountInfoResponse;
        }

        /// <summary>
        /// Used to set the basic properities which may be used at the end of account info call at the worst case
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult InitializeAccountInfoResponse(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult accountInfoResponse = null;
            try
            {
                accountInfoResponse = new Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult();
                accountInfoResponse.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                
                // A null identity is tolerated here and leaves participantIdentity unset. The
                // validator that runs next still dereferences it.
                if (participantIdentity != null)
                {
                    accountInfoResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return accountInfoResponse;
        }

        /// <summary>
        /// Used to validate the request of participant account information.
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Core.ServiceStatus ValidateAccountInfoRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus = null;
            try
            {
                // Only the account identifier is checked. Null, empty and whitespace-only values
                // such as "  " fail. A null participantIdentity throws here instead of producing a
                // status.
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // SUCCESS with null parameters keeps the template's detailed message
                    // unchanged, braces included, because substitution and brace stripping run
                    // only inside PopulateStatus's parameter loop.
                    validationStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    // An empty dictionary has the same effect as null on the text. Only the code
                    // and the fixed texts of PARTICIPANT_ERROR reach the caller.
                    validationStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("AccountInfo - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
            }
            catch
            {
                throw;
            }
            return validationStatus;
        }

        /// <summary>
        /// Bulilds the account info request to be passed on to provider
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <returns></returns>
        private ProviderObjects.AccountInfoRequest BuildAccountInfoRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData)
        {
            ProviderObjects.AccountInfoRequest calvaZoAccountInfoRequest = null;
            try
            {
                calvaZoAccountInfoRequest = new ProviderObjects.AccountInfoRequest();
                // The null guard only matters for a direct call. Through AccountInfo, validation
                // has already dereferenced the identity.
                calvaZoAccountInfoRequest.AccountIdentifier = participantIdentity != null ? participantIdentity.accountIdentifier : string.Empty;
                // ProgramId comes from the ClientIdentifier application attribute, read twice, and
                // is empty when absent. Together with AccountIdentifier it later forms the Basic
                // credentials instead of travelling in the URL or a body.
                calvaZoAccountInfoRequest.ProgramId = appData.GetAttributeValueByCd("ClientIdentifier") != null ? appData.GetAttributeValueByCd("ClientIdentifier") : string.Empty;
            }
            catch
            {
                throw;
            }
            return calvaZoAccountInfoRequest;
        }

        /// <summary>
        /// After reacing API response processes the response
        /// </summary>
        /// <param name="calvaZoAccountInfoRequest"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult ProcessAccountInfoResponse(ProviderObjects.AccountInfoRequest calvaZoAccountInfoRequest)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteServiceStatus = null;
            // A new result is built instead of reusing the initialized one. On this path the
            // caller's identity object is not echoed back, and the identifier returned is the
            // provider's ID.
            Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult acctInfo = new Maritz.MMS.Entities.PointsBank.AccountInfoSearchResult();
            try
            {
                // The out status reports whether the HTTP exchange itself completed.
                // Provider-level errors come back inside the response object's ErrorCode and
                // Message.
                ProviderObjects.AccountInfoResponse calvaZoAccountInfoResponse = this.InvokeCalvaZoForAccountInfo(calvaZoAccountInfoRequest, out remoteServiceStatus);

                // SUCCESS here includes replies with a non-success HTTP status, because the
                // invoker copies their error body into ErrorCode and Message. TIMEOUT and
                // SUBSYTEM_EXCEPTION pass unchanged through the else branch.
                if (remoteServiceStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (calvaZoAccountInfoResponse != null)
                    {
                        // A non-empty Message marks a provider error, whichever HTTP status
                        // produced it. ErrorCode is converted to text and mapped to an ErrorFields
                        // status.
                        if (!string.IsNullOrEmpty(calvaZoAccountInfoResponse.Message))
                        {
                            acctInfo.status = this.GetMarsStatusFromCalvaZoResponse(calvaZoAccountInfoResponse.ErrorCode.ToString(), calvaZoAccountInfoResponse.Message);
                        }
                        else
                        {
                            // Copies the provider's flat fields into the nested participant shape:
                            // identity, balance as text, name, email, one phone and one address.
                            acctInfo.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                            acctInfo.participant.participantIdentity = new Maritz.MMS.Entities.PointsBank.ParticipantIdentity();
                            acctInfo.participant.participantIdentity.accountIdentifier = calvaZoAccountInfoResponse.ID;
                            acctInfo.participant.pointBalance = new Maritz.MMS.Entities.PointsBank.ParticipantPointBalance();
                            // The balance is stored as its ToString text in the participant's
                            // ParticipantPointBalance.
                            acctInfo.participant.pointBalance.pointBalance = calvaZoAccountInfoResponse.PointBalance.ToString();
                            acctInfo.participant.contactInformation = new Maritz.MMS.Entities.Participant.IndividualInformation();

                            Maritz.MMS.Entities.Participant.ParticipantDemographics contactInformation = new Maritz.MMS.Entities.Participant.ParticipantDemographics();
                            acctInfo.participant.contactInformation.contactInformation = contactInformation;
                            contactInformation.contactName = new Maritz.MMS.Entities.Participant.ContactName();
                            contactInformation.contactName.firstName = calvaZoAccountInfoResponse.FirstName;
                            contactInformation.contactName.lastName = calvaZoAccountInfoResponse.LastName;
                            contactInformation.contactName.middleName = calvaZoAccountInfoResponse.MiddleName;
                            contactInformation.emailAddress = calvaZoAccountInfoResponse.Email;

                            contactInformation.contactNumbers = new Collection<Maritz.MMS.Entities.Participant.ContactNumber>();
                            Maritz.MMS.Entities.Participant.ContactNumber contactNumber = new Maritz.MMS.Entities.Participant.ContactNumber();
                            contactNumber.phoneNumber = calvaZoAccountInfoResponse.PhoneNumber;
                            // The provider supplies a single phone number, which is always
                            // labelled Home.
                            contactNumber.phoneType = Maritz.MMS.Entities.Participant.PhoneType.Home;
                            contactInformation.contactNumbers.Add(contactNumber);

                            contactInformation.addresses = new Collection<Maritz.MMS.Entities.Participant.Address>();
                            Maritz.MMS.Entities.Participant.Address address = new Maritz.MMS.Entities.Participant.Address();
                            address.addressLine1 = calvaZoAccountInfoResponse.Address1;
                            address.addressLine2 = calvaZoAccountInfoResponse.Address2;
                            address.city = calvaZoAccountInfoResponse.City;
                            address.countryCode = calvaZoAccountInfoResponse.CountryCode;
                            address.postalCode = calvaZoAccountInfoResponse.PostalCode;
                            // The provider's RegionCode fills stateProvince. The other address
                            // parts are copied one to one.
                            address.stateProvince = calvaZoAccountInfoResponse.RegionCode;
                            contactInformation.addresses.Add(address);

                            // SUCCESS is set only after every field has been copied. Provider
                            // strings are copied as they arrive, with no check for null or empty
                            // values.
                            acctInfo.status = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // On a call-level failure (TIMEOUT or SUBSYTEM_EXCEPTION), acctInfo holds no
                    // participant and only the status is returned.
                    acctInfo.status = remoteServiceStatus;
                }
            }
            catch
            {
                throw;
            }
            return acctInfo;
        }

        /// <summary>
        /// This method is used to invoke information to the Remote API to get the participant information.
        /// </summary>
        /// <param name="calvaZoAccountInfoRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private CalvaZo.ProviderObjects.AccountInfoResponse InvokeCalvaZoForAccountInfo(CalvaZo.ProviderObjects.AccountInfoRequest calvaZoAccountInfoRequest, out Maritz.MMS.Entities.Core.ServiceStatus serviceCallStatus)
        {
            CalvaZo.ProviderObjects.AccountInfoResponse accountInfoResponse = null;
            // Placeholder only. Every path below, including both catch blocks, assigns a fresh
            // status.
            serviceCallStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
            int timeOut;
            string baseAddress = string.Empty;
            // A missing BaseAddress setting leaves the string empty. new Uri then throws
            // UriFormatException inside the try, and the general catch reports it as
            // SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Creates and records a child event under marsEvent. Its service code is the fixed
                // client name plus "Participant", the same operation name the demographics call
                // uses.
                this.InitializeProviderEvent(this.marsEvent, "Participant");
                EventServiceHelper.MakeLogEntry("Sending AccountInfoRequest to CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, calvaZoAccountInfoRequest, Maritz.MMS.Entities.Performance.Severity.Verbose);
                // Reset after the request has been logged, so the recorded duration covers only
                // the HTTP exchange.
                this.providerEvent.StartDateTime = DateTime.Now;
                dynamic httpResponseContent;
                using (HttpClient client = new HttpClient())
                {
                    // The Basic credentials are "accountIdentifier:ProgramId", encoded with the
                    // system default code page and then Base64. For example, "A1:P9" becomes
                    // "QTE6UDk=". The GET sends no query or body, so this header is the only place
                    // the account identifier travels.
                    string credentials = string.Format("{0}:{1}", calvaZoAccountInfoRequest.AccountIdentifier, calvaZoAccountInfoRequest.ProgramId);
                    credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
                    // TimeOut is read as milliseconds, so "30000" gives 30 s. A missing or
                    // non-integer value falls back to 60000 ms. When the timeout elapses, the
                    // GetAsync task is cancelled and .Result throws an AggregateException wrapping
                    // a TaskCanceledException, which the filtered catch below recognizes.
                    client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut) ? TimeSpan.FromMilliseconds(timeOut) : TimeSpan.FromMilliseconds(60000);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    client.BaseAddress = new Uri(baseAddress);
                    // The relative AccountInfoUri setting is resolved against BaseAddress. .Result
                    // blocks the calling thread until a reply arrives or the timeout fires.
                    HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["AccountInfoUri"]).Result;
                    // The body is read before the status is checked, so success and error bodies
                    // are both parsed. The code relies on the loosely typed object's ToString()
                    // giving JSON text that the JavaScriptSerializer can read again. Unparsable
                    // content throws into the general catch.
                    httpResponseContent = httpResponse.Content.ReadAsAsync<object>().Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        accountInfoResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.AccountInfoResponse>(httpResponseContent.ToString());
                    }
                    else
                    {
                        // On a non-success HTTP status, the body is read as an ErrorResponse, and
                        // its ErrorCode and Message are moved onto an otherwise empty
                        // AccountInfoResponse. The caller sees one type either way and detects the
                        // error through Message.
                        CalvaZo.ProviderObjects.ErrorResponse remoteErrorResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ErrorResponse>(httpResponseContent.ToString());
                        accountInfoResponse = new CalvaZo.ProviderObjects.AccountInfoResponse();
                        accountInfoResponse.ErrorCode = remoteErrorResponse.ErrorCode;
                        accountInfoResponse.Message = remoteErrorResponse.Message;
                    }
                }

                // Closes the provider event as Complete. A deserialization failure above skips
                // this line, and the catch closes the event as Failure instead.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Complete);

                // Logs the raw response text rather than the deserialized object, so error bodies
                // are recorded exactly as received.
                EventServiceHelper.MakeLogEntry("Received AccountInfoResponse from CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, httpResponseContent.ToString(), Maritz.MMS.Entities.Performance.Severity.Verbose);
                // SUCCESS means only that a reply was received and parsed. It is also returned for
                // HTTP error replies whose body was read.
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timEx) when (timEx.InnerException is OperationCanceledException)
            {
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, timEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            catch (Exception ex)
            {
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return accountInfoResponse;
        }

        /// <summary>
        /// Used to check the participant demographic information in CalvaZo system.
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.DemographicsSearchResult Demographics(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.DemographicsSearchResult demographicsResponse = null;
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus;
            CalvaZo.ProviderObjects.DemographicsRequest calvaZoDemographicsRequest = null;
            try
            {
                // Stored before anything can log, as in AccountInfo. The validator and the
                // provider-event helper both read this field.
                this.marsEvent = iEvent;
                // Used only when validation fails. A successful validation replaces it with the
                // object ProcessDemographicsResponse returns.
                demographicsResponse = this.InitializeDemographicsResponse(participantIdentity);
                validationStatus = this.ValidateDemographicsRequest(participantIdentity);
                if (validationStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    calvaZoDemographicsRequest = this.BuildDemographicsRequest(participantIdentity, appData);
                    demographicsResponse = this.ProcessDemographicsResponse(calvaZoDemographicsRequest);
                }
                else
                {
                    // Validation failure returns PARTICIPANT_ERROR together with the caller's own
                    // identity, and no request is sent.
                    demographicsResponse.status = validationStatus;
                }
            }
            catch
            {
                throw;
            }
            return demographicsResponse;
        }
        
        /// <summary>
        /// Used to set the basic properities which may be used at the end of demographics call at the worst case
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.DemographicsSearchResult InitializeDemographicsResponse(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.PointsBank.DemographicsSearchResult demographicsResponse = null;
            try
            {
                demographicsResponse = new Maritz.MMS.Entities.PointsBank.DemographicsSearchResult();
                demographicsResponse.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                
                if (participantIdentity != null)
                {
                    demographicsResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return demographicsResponse;
        }

        /// <summary>
        /// Used to validate the request of participant demographics.
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Core.ServiceStatus ValidateDemographicsRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus = null;
            try
            {
                // Same rule as for account info: a non-blank account identifier is the only
                // requirement, and a null identity throws.
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    validationStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Demographics - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
            }
            catch
            {
                throw;
            }
            return validationStatus;
        }

        /// <summary>
        /// Bulilds the demographics request to be passed on to provider
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <returns></returns>
        private CalvaZo.ProviderObjects.DemographicsRequest BuildDemographicsRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData)
        {
            CalvaZo.ProviderObjects.DemographicsRequest calvaZoDemographicsRequest = null;
            try
            {
                calvaZoDemographicsRequest = new CalvaZo.ProviderObjects.DemographicsRequest();
                calvaZoDemographicsRequest.AccountIdentifier = participantIdentity != null ? participantIdentity.accountIdentifier : string.Empty;
                // The program id comes from ClientIdentifier and is an empty string when the
                // attribute is absent. It is the second half of the Basic credentials.
                calvaZoDemographicsRequest.ProgramId = appData.GetAttributeValueByCd("ClientIdentifier") != null ? appData.GetAttributeValueByCd("ClientIdentifier") : string.Empty;
            }
            catch
            {
                throw;
            }
            return calvaZoDemographicsRequest;
        }

        /// <summary>
        /// After reacing API response processes the response
        /// </summary>
        /// <param name="calvaZoDemographicsRequest"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.DemographicsSearchResult ProcessDemographicsResponse(CalvaZo.ProviderObjects.DemographicsRequest calvaZoDemographicsRequest)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteServiceStatus = null;
            Maritz.MMS.Entities.PointsBank.DemographicsSearchResult demographicResult = new Maritz.MMS.Entities.PointsBank.DemographicsSearchResult();
            try
            {
                // The out status separates transport failures from provider errors. Only SUCCESS
                // leads to reading the response object.
                CalvaZo.ProviderObjects.DemographicsResponse calvaZoDemographicResponse = this.InvokeCalvaZoForDemographics(calvaZoDemographicsRequest, out remoteServiceStatus);
                
                if (remoteServiceStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (calvaZoDemographicResponse != null)
                    {
                        // A non-empty Message marks a provider error and is mapped by error code.
                        // Otherwise the reply is treated as participant data.
                        if (!string.IsNullOrEmpty(calvaZoDemographicResponse.Message))
                        {
                            demographicResult.status = this.GetMarsStatusFromCalvaZoResponse(calvaZoDemographicResponse.ErrorCode.ToString(), calvaZoDemographicResponse.Message);
                        }
                        else
                        {
                            // Same participant mapping as account info except that no point
                            // balance is filled in.
                            demographicResult.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                            demographicResult.participant.participantIdentity = new Maritz.MMS.Entities.PointsBank.ParticipantIdentity();
                            demographicResult.participant.participantIdentity.accountIdentifier = calvaZoDemographicResponse.ID;
                            demographicResult.participant.contactInformation = new Maritz.MMS.Entities.Participant.IndividualInformation();

                            Maritz.MMS.Entities.Participant.ParticipantDemographics contactInformation = new Maritz.MMS.Entities.Participant.ParticipantDemographics();
                            demographicResult.participant.contactInformation.contactInformation = contactInformation;
                            contactInformation.contactName = new Maritz.MMS.Entities.Participant.ContactName();
                            contactInformation.contactName.firstName = calvaZoDemographicResponse.FirstName;
                            contactInformation.contactName.lastName = calvaZoDemographicResponse.LastName;
                            contactInformation.contactName.middleName = calvaZoDemographicResponse.MiddleName;
                            contactInformation.emailAddress = calvaZoDemographicResponse.Email;

                            contactInformation.contactNumbers = new Collection<Maritz.MMS.Entities.Participant.ContactNumber>();
                            Maritz.MMS.Entities.Participant.ContactNumber contactNumber = new Maritz.MMS.Entities.Participant.ContactNumber();
                            contactNumber.phoneNumber = calvaZoDemographicResponse.PhoneNumber;
                            // The single provider phone number is labelled Home, as in the
                            // account-info mapping.
                            contactNumber.phoneType = Maritz.MMS.Entities.Participant.PhoneType.Home;
                            contactInformation.contactNumbers.Add(contactNumber);

                            contactInformation.addresses = new Collection<Maritz.MMS.Entities.Participant.Address>();
                            Maritz.MMS.Entities.Participant.Address address = new Maritz.MMS.Entities.Participant.Address();
                            address.addressLine1 = calvaZoDemographicResponse.Address1;
                            address.addressLine2 = calvaZoDemographicResponse.Address2;
                            address.city = calvaZoDemographicResponse.City;
                            address.countryCode = calvaZoDemographicResponse.CountryCode;
                            address.postalCode = calvaZoDemographicResponse.PostalCode;
                            address.stateProvince = calvaZoDemographicResponse.RegionCode;
                            contactInformation.addresses.Add(address);

                            demographicResult.status = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // TIMEOUT or SUBSYTEM_EXCEPTION from the invoker is returned as is, with no
                    // participant attached.
                    demographicResult.status = remoteServiceStatus;
                }
            }
            catch
            {
                throw;
            }
            return demographicResult;
        }

        /// <summary>
        /// This method is used to invoke information to the Remote API to get the participant demographics.
        /// </summary>
        /// <param name="getDemographicsRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private CalvaZo.ProviderObjects.DemographicsResponse InvokeCalvaZoForDemographics(CalvaZo.ProviderObjects.DemographicsRequest getDemographicsRequest, out Maritz.MMS.Entities.Core.ServiceStatus serviceCallStatus)
        {
            CalvaZo.ProviderObjects.DemographicsResponse demographicsResponse = null;
            serviceCallStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
            string baseAddress = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Uses the same "Participant" operation name as the account-info call, so both
                // exchanges are recorded under one service code.
                this.InitializeProviderEvent(this.marsEvent, "Participant");
                EventServiceHelper.MakeLogEntry("Sending Demographics Request to CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, getDemographicsRequest, Maritz.MMS.Entities.Performance.Severity.Verbose);
                this.providerEvent.StartDateTime = DateTime.Now;
                dynamic httpResponseContent;
                using (HttpClient client = new HttpClient())
                {
                    int timeOut;
                    // Same "accountIdentifier:ProgramId" Base64 Basic credentials as the
                    // account-info call. The GET has no body, so identity travels only in this
                    // header.
                    string credentials = string.Format("{0}:{1}", getDemographicsRequest.AccountIdentifier, getDemographicsRequest.ProgramId);
                    credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
                    // Same millisecond TimeOut setting, with the same 60000 ms default when the
                    // value is missing or not an integer.
                    client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut) ? TimeSpan.FromMilliseconds(timeOut) : TimeSpan.FromMilliseconds(60000);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    client.BaseAddress = new Uri(baseAddress);
                    // Only the configured relative path differs from the account-info call.
                    HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["DemographicsUri"]).Result;
                    httpResponseContent = httpResponse.Content.ReadAsAsync<object>().Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        demographicsResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.DemographicsResponse>(httpResponseContent.ToString());
                    }
                    else
                    {
                        // An error body is carried back as a DemographicsResponse whose Message
                        // and ErrorCode come from the provider's ErrorResponse.
                        CalvaZo.ProviderObjects.ErrorResponse remoteErrorResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ErrorResponse>(httpResponseContent.ToString());
                        demographicsResponse = new CalvaZo.ProviderObjects.DemographicsResponse();
                        demographicsResponse.ErrorCode = remoteErrorResponse.ErrorCode;
                        demographicsResponse.Message = remoteErrorResponse.Message;
                    }
                }

                // Marks the exchange Complete only after the body has been deserialized without
                // error.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received DemographicsResponse from CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, httpResponseContent.ToString(), Maritz.MMS.Entities.Performance.Severity.Verbose);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timEx) when (timEx.InnerException is OperationCanceledException)
            {
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, timEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            catch (Exception ex)
            {
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return demographicsResponse;
        }

        /// <summary>
        /// Used to check the CalvaZo balance for a given participant
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult PointBalance(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult getPointBalanceSearchResult = null;
            try
            {
                this.marsEvent = iEvent;
                // Fallback result holding the caller's identity. It is returned only when
                // validation fails.
                getPointBalanceSearchResult = InitializePointBalanceResponse(participantIdentity);
                Maritz.MMS.Entities.Core.ServiceStatus validationStatus = ValidatePointBalanceRequest(participantIdentity);
                if (validationStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // The request carries the account identifier and program id, which the invoker
                    // turns into Basic credentials.
                    ProviderObjects.PointBalanceRequest calvaZoAccountBalanceRequest = this.BuildPointBalanceRequest(participantIdentity, appData);
                    getPointBalanceSearchResult = this.ProcessPointBalanceResponse(calvaZoAccountBalanceRequest);
                }
                else
                {
                    getPointBalanceSearchResult.status = validationStatus;
                }
            }
            catch
            {
                throw;
            }
            return getPointBalanceSearchResult;
        }

        /// <summary>
        /// Used to set the basic properities which may be used at the end of point balance call at the worst case
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult InitializePointBalanceResponse(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult getPointBalanceResponse = null;
            try
            {
                getPointBalanceResponse = new Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult();
                getPointBalanceResponse.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                
                // A null identity is accepted here, but the validator that follows dereferences
                // it.
                if (participantIdentity != null)
                    {
                    getPointBalanceResponse.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return getPointBalanceResponse;
        }

        /// <summary>
        /// Used to validate the request of participant point balance.
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Core.ServiceStatus ValidatePointBalanceRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus = null;
            try
            {
                // Requires a non-blank account identifier. The status it returns decides whether
                // the provider is called at all.
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    validationStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
            }
            catch
            {
                throw;
            }
            return validationStatus;
        }

        /// <summary>
        /// Bulilds the point balance request to be passed on to provider
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <param name="appData"></param>
        /// <returns></returns>
        private CalvaZo.ProviderObjects.PointBalanceRequest BuildPointBalanceRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity, MarsFramework.Entities.ApplicationData appData)
        {
            CalvaZo.ProviderObjects.PointBalanceRequest calvaZoAccountBalanceRequest = null;
            try
            {
                calvaZoAccountBalanceRequest = new CalvaZo.ProviderObjects.PointBalanceRequest();
                // Empty string for a null identity, though through PointBalance validation has
                // already required the identity.
                calvaZoAccountBalanceRequest.AccountIdentifier = participantIdentity != null ? participantIdentity.accountIdentifier : string.Empty;
                calvaZoAccountBalanceRequest.ProgramId = appData.GetAttributeValueByCd("ClientIdentifier") != null ? appData.GetAttributeValueByCd("ClientIdentifier") : string.Empty;
            }
            catch
            {
                throw;
            }
            return calvaZoAccountBalanceRequest;
        }

        /// <summary>
        /// After reacing API response processes the response
        /// </summary>
        /// <param name="calvaZoPointBalanceRequest"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult ProcessPointBalanceResponse(CalvaZo.ProviderObjects.PointBalanceRequest calvaZoPointBalanceRequest)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteServiceStatus = null;
            Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult pointBalanceResponse = new Maritz.MMS.Entities.PointsBank.PointBalanceSearchResult();
            try
            {
                // Transport outcome comes back through the out parameter. The response is null
                // unless a reply was received and parsed.
                CalvaZo.ProviderObjects.PointBalanceResponse calvaZoAccountBalanceResponse = this.InvokeCalvaZoForPointBalance(calvaZoPointBalanceRequest, out remoteServiceStatus);

                if (remoteServiceStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                   if (calvaZoAccountBalanceResponse != null)
                   {
                       if (!string.IsNullOrEmpty(calvaZoAccountBalanceResponse.Message))
                       {
                           pointBalanceResponse.status = this.GetMarsStatusFromCalvaZoResponse(calvaZoAccountBalanceResponse.ErrorCode.ToString(), calvaZoAccountBalanceResponse.Message);
                       }
                       else
                       {
                           pointBalanceResponse.participant = new Maritz.MMS.Entities.PointsBank.Participant();
                           pointBalanceResponse.participant.pointBalance = new Maritz.MMS.Entities.PointsBank.ParticipantPointBalance();
                           // Only the balance is mapped, as ToString text. The returned
                           // participant has no identity, so the caller's identity is not echoed
                           // on success.
                           pointBalanceResponse.participant.pointBalance.pointBalance = calvaZoAccountBalanceResponse.PointBalance.ToString();
                           pointBalanceResponse.status =  this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                       }
                   }
                }
                else
                {
                    // TIMEOUT or SUBSYTEM_EXCEPTION is returned unchanged, with an empty
                    // participant.
                    pointBalanceResponse.status = remoteServiceStatus;
                }
            }
            catch
            {
                throw;
            }
            return pointBalanceResponse;
        }
        
        /// <summary>
        /// This method is used to invoke information to the Remote API to get the participant point balance.
        /// </summary>
        /// <param name="calvaZoPointBalanceRequest"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private CalvaZo.ProviderObjects.PointBalanceResponse InvokeCalvaZoForPointBalance(CalvaZo.ProviderObjects.PointBalanceRequest calvaZoPointBalanceRequest, out Maritz.MMS.Entities.Core.ServiceStatus serviceCallStatus)
        {
            CalvaZo.ProviderObjects.PointBalanceResponse pointBalanceResponse = null;
            serviceCallStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
            int timeOut;
            string baseAddress = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            try
            {
                // Recorded under the "AccountBalance" operation name, which gives this exchange
                // its own service code.
                this.InitializeProviderEvent(this.marsEvent, "AccountBalance");
                EventServiceHelper.MakeLogEntry("Sending PointBalance request to CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, calvaZoPointBalanceRequest, Maritz.MMS.Entities.Performance.Severity.Verbose);
                this.providerEvent.StartDateTime = DateTime.Now;
                dynamic httpResponseContent;
                using (HttpClient client = new HttpClient())
                {
                    // Same Basic credential format: account identifier and program id joined by a
                    // colon, then Base64.
                    string credentials = string.Format("{0}:{1}", calvaZoPointBalanceRequest.AccountIdentifier, calvaZoPointBalanceRequest.ProgramId);
                    credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
                    // TimeOut in milliseconds, defaulting to 60000 when absent or not an integer.
                    client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut) ? TimeSpan.FromMilliseconds(timeOut) : TimeSpan.FromMilliseconds(60000);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                    client.BaseAddress = new Uri(baseAddress);
                    // GET to the relative PointBalanceUri setting. .Result blocks until a reply
                    // arrives or the timeout cancels the task.
                    HttpResponseMessage httpResponse = client.GetAsync(ConfigurationManager.AppSettings["PointBalanceUri"]).Result;
                    httpResponseContent = httpResponse.Content.ReadAsAsync<object>().Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        pointBalanceResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.PointBalanceResponse>(httpResponseContent.ToString());
                    }
                    else
                    {
                        // HTTP error replies are converted into a PointBalanceResponse carrying
                        // the provider's ErrorCode and Message.
                        CalvaZo.ProviderObjects.ErrorResponse remoteErrorResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ErrorResponse>(httpResponseContent.ToString());
                        pointBalanceResponse = new CalvaZo.ProviderObjects.PointBalanceResponse();
                        pointBalanceResponse.ErrorCode = remoteErrorResponse.ErrorCode;
                        pointBalanceResponse.Message = remoteErrorResponse.Message;
                    }
                }

                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Complete);

                EventServiceHelper.MakeLogEntry("PointBalance Response from CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, httpResponseContent.ToString(), Maritz.MMS.Entities.Performance.Severity.Verbose);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timEx) when (timEx.InnerException is OperationCanceledException)
            {
                // A timeout closes the event as Failure and reports TIMEOUT, leaving the response
                // null.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, timEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            catch (Exception ex)
            {
                // Other failures report SUBSYTEM_EXCEPTION with a null response.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return pointBalanceResponse;
        }

        /// <summary>
        /// Used to redeem point against regular sales order
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult RedeemPoints(Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult redeemPointsResponse = null;
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus;
            try
            {
                this.marsEvent = iEvent;
                // There is no participant data to echo, so this only supplies an empty result for
                // the failure paths.
                redeemPointsResponse = InitializeRedeemPointsResponse();
                // Validation dereferences redemptionDetails, orderInformation,
                // redemptionInformation and participantIdentity. A null anywhere in that chain
                // throws NullReferenceException, which is rethrown below and becomes
                // PROCESS_FAILURE in the wrapper.
                validationStatus = ValidateRedeemPointsRequest(searchOptions);
                if (validationStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // The order id is converted to a number while the request is built. That
                    // conversion is the usual source of the format error caught below.
                    ProviderObjects.RedeemPointsRequest calvaZoRedeemPointsRequest = BuildRedeemPointsRequest(searchOptions, appData, iEvent);
                    // searchOptions and appData are passed on because the invoker builds the Basic
                    // credentials from them. The request object carries no account identifier.
                    redeemPointsResponse = ProcessRedeemPointsResponse(calvaZoRedeemPointsRequest, searchOptions, appData);
                }
                else
                {
                    redeemPointsResponse.status = validationStatus;
                }
            }
            catch (Exception ex)
            {
                // Matches the English text of a FormatException, such as the one Convert.ToInt64
                // throws for an order id like "12A". Trim and ToLower make the test tolerant of
                // case and spacing. Any other exception is rethrown with its original stack.
                if (ex.Message != null && ex.Message.Trim().ToLower().Contains(@"input string was not in a correct format"))
                {
                    // DATA_VALIDATION_ERROR is built with null parameters, so its template detail
                    // is kept as is. A second detailed message naming the bad input is appended,
                    // giving two entries.
                    validationStatus = this.PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, null, true);
                    validationStatus.DetailedMessage.Add("ErrorDescription: Invalid Input Type Received");
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Invalid Input", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
                    // This is the empty initialized result, because the conversion failed before
                    // ProcessRedeemPointsResponse could return one.
                    redeemPointsResponse.status = validationStatus;
                    return redeemPointsResponse;
                }
                else
                {
                    throw;
                }
                
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// Used to set the basic properities which may be used at the end of redeem points call at the worst case
        /// </summary>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult redeemPointsResponse = null;
            try
            {
                redeemPointsResponse = new Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// Used to validate the request of point redemption.
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Core.ServiceStatus ValidateRedeemPointsRequest(Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions searchOptions)
        {
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus = null;
            try
            {
                // All four checks run, and each failure overwrites the status, so the last failing
                // check decides the code. A request missing both invoiceId and accountIdentifier
                // returns PARTICIPANT_ERROR. One missing only the order id and invoice returns
                // DATA_VALIDATION_ERROR. Each missing field still gets its own Critical log entry.
                if (string.IsNullOrWhiteSpace(searchOptions.redemptionDetails.orderInformation.currentOrderId))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Current order Id", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing Current Order ID", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
                if (string.IsNullOrWhiteSpace(searchOptions.redemptionDetails.redemptionInformation.invoiceId))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing InvoiceId", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing InvoiceId", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
                // pointAmount is nullable and only its absence is rejected. Any value present
                // passes, including zero or a negative amount.
                if (!searchOptions.redemptionDetails.redemptionInformation.pointAmount.HasValue)
                {
                    validationStatus = this.PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing Points amount)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing Points amount", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
                if (string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
                
                // validationStatus is still null only when every check passed, so this is the sole
                // place SUCCESS is produced.
                if(validationStatus == null)
                {
                    validationStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }
            return validationStatus;
        }

        /// <summary>
        /// Bulilds the redeem points request to be passed on to provider
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="applicationData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        private ProviderObjects.RedeemPointsRequest BuildRedeemPointsRequest(Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData applicationData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            ProviderObjects.RedeemPointsRequest calvaZoRedeemPointsRequest = null;
            try
            {
                // Null searchOptions returns null, and null redemptionDetails returns an empty
                // request. Through RedeemPoints neither can happen, because validation has already
                // dereferenced both.
                if (searchOptions != null)
                {
                    calvaZoRedeemPointsRequest = new ProviderObjects.RedeemPointsRequest();

                    if (searchOptions.redemptionDetails != null)
                    {
                        // Amount falls back to -1 when the redemption information or the amount is
                        // missing. Otherwise the nullable value is converted to decimal, so a
                        // pointAmount of 250 becomes 250m.
                        calvaZoRedeemPointsRequest.Amount = searchOptions.redemptionDetails.redemptionInformation != null ? searchOptions.redemptionDetails.redemptionInformation.pointAmount.HasValue ? Convert.ToDecimal(searchOptions.redemptionDetails.redemptionInformation.pointAmount) : -1 : -1;
                        calvaZoRedeemPointsRequest.InvoiceNumber = searchOptions.redemptionDetails.redemptionInformation != null ? searchOptions.redemptionDetails.redemptionInformation.invoiceId : string.Empty;
                        // The order id must be a whole number. "12345" gives 12345, and an empty
                        // or missing id gives long.MinValue. Text such as "12A" throws
                        // FormatException, which RedeemPoints turns into DATA_VALIDATION_ERROR.
                        calvaZoRedeemPointsRequest.OrderNumber = searchOptions.redemptionDetails.orderInformation != null ? (!string.IsNullOrEmpty(searchOptions.redemptionDetails.orderInformation.currentOrderId) ? Convert.ToInt64(searchOptions.redemptionDetails.orderInformation.currentOrderId) : long.MinValue) : long.MinValue;
                        // Fixed transaction code sent with every redemption. The return path sends
                        // its own fixed code.
                        calvaZoRedeemPointsRequest.TransactionCode = "REWARDSTUDIO.REDEEM";
                    }
                }
            }
            catch
            {
                throw;
            }
            return calvaZoRedeemPointsRequest;
        }
        
        /// <summary>
        /// After reacing API response processes the response
        /// </summary>
        /// <param name="calvaZoRedeemPointsRequest"></param>
        /// <param name="searchOptions"></param>
        /// <param name="applicationData"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult ProcessRedeemPointsResponse(ProviderObjects.RedeemPointsRequest calvaZoRedeemPointsRequest, Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData applicationData)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteServiceStatus = null;
            Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult redeemPointsResponse = new Maritz.MMS.Entities.PointsBank.RedeemPointsSearchResult();

            try
            {
                // The invoker reports transport success or failure through remoteServiceStatus.
                // The returned object carries the provider's reply or its error fields.
                ProviderObjects.RedeemPointsResponse calvaZoRedeemPointsResponse = InvokeCalvaZoForRedeemPoints(calvaZoRedeemPointsRequest, searchOptions, applicationData, out remoteServiceStatus);

                
                if (remoteServiceStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (calvaZoRedeemPointsResponse != null)
                    {
                        // A non-empty Message means the provider refused or failed the redemption,
                        // and its ErrorCode picks the status.
                        if (!string.IsNullOrEmpty(calvaZoRedeemPointsResponse.Message))
                        {
                            redeemPointsResponse.status = this.GetMarsStatusFromCalvaZoResponse(calvaZoRedeemPointsResponse.ErrorCode.ToString(), calvaZoRedeemPointsResponse.Message);
                        }
                        else
                        {
                            redeemPointsResponse.transactionInformation = new Maritz.MMS.Entities.PointsBank.TransactionInformation();
                            // The provider's TransactionExecutionId becomes the reference code
                            // handed back to the caller. A later return request expects its
                            // originalTransactionReferenceCode as a GUID string.
                            redeemPointsResponse.transactionInformation.transactionReferenceCode = calvaZoRedeemPointsResponse.TransactionExecutionId;
                            redeemPointsResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // On TIMEOUT or SUBSYTEM_EXCEPTION no transaction information is returned,
                    // only the call-level status.
                    redeemPointsResponse.status = remoteServiceStatus;
                }
            }
            catch
            {
                throw;
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// This method is used to invoke the Remote API to redeem points.
        /// </summary>
        /// <param name="calvaZoRedeemPointsRequest"></param>
        /// <param name="searchOptions"></param>
        /// <param name="applicationData"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private ProviderObjects.RedeemPointsResponse InvokeCalvaZoForRedeemPoints(ProviderObjects.RedeemPointsRequest calvaZoRedeemPointsRequest, Maritz.MMS.Entities.PointsBank.RedeemPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData applicationData, out Maritz.MMS.Entities.Core.ServiceStatus serviceCallStatus)
        {
            ProviderObjects.RedeemPointsResponse redeemPointsResponse = null;
            serviceCallStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
            string baseAddress = string.Empty;
            string passwordToSend = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            
            try
            {
                // Recorded under the "AccountWithdraw" operation name.
                this.InitializeProviderEvent(this.marsEvent, "AccountWithdraw");
                EventServiceHelper.MakeLogEntry("Sending RedeemPoints request to CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, calvaZoRedeemPointsRequest, Maritz.MMS.Entities.Performance.Severity.Verbose);
                this.providerEvent.StartDateTime = DateTime.Now;
                dynamic httpResponseContent;
                using (HttpClient client = new HttpClient())
                {
                    // Credentials are rebuilt from searchOptions and applicationData, because the
                    // request object has no account identifier. If any of the three is null,
                    // passwordToSend stays an empty string.
                    if (searchOptions != null && searchOptions.participantIdentity != null && applicationData != null)
                    {
                        passwordToSend = string.Format("{0}:{1}", searchOptions.participantIdentity.accountIdentifier, (applicationData.GetAttributeValueByCd("ClientIdentifier") != null ? applicationData.GetAttributeValueByCd("ClientIdentifier") : string.Empty));
                        passwordToSend = Convert.ToBase64String(Encoding.Default.GetBytes(passwordToSend));
                    }

                    int timeOut;
                    // Same millisecond timeout rule, with 60000 ms as the default.
                    client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut) ? TimeSpan.FromMilliseconds(timeOut) : TimeSpan.FromMilliseconds(60000);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", passwordToSend);
                    client.BaseAddress = new Uri(baseAddress);
                    // PUTs the request serialized as a JSON body to the relative RedeemPointsUri.
                    // .Result blocks until a reply arrives or the timeout fires.
                    HttpResponseMessage httpResponse = client.PutAsJsonAsync(ConfigurationManager.AppSettings["RedeemPointsUri"], calvaZoRedeemPointsRequest).Result;
                    httpResponseContent = httpResponse.Content.ReadAsAsync<object>().Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        redeemPointsResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.RedeemPointsResponse>(httpResponseContent.ToString());
                    }
                    else
                    {
                        // A non-success reply is carried back as a RedeemPointsResponse holding
                        // the provider's ErrorCode and Message, so the mapper treats it as a
                        // provider error.
                        ProviderObjects.ErrorResponse remoteErrorResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ErrorResponse>(httpResponseContent.ToString());
                        redeemPointsResponse = new CalvaZo.ProviderObjects.RedeemPointsResponse();
                        redeemPointsResponse.ErrorCode = remoteErrorResponse.ErrorCode;
                        redeemPointsResponse.Message = remoteErrorResponse.Message;
                    }
                }

                // Complete is recorded only after the reply body has been deserialized.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received RedeemPoints Response from CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, httpResponseContent.ToString(), Maritz.MMS.Entities.Performance.Severity.Verbose);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timEx) when (timEx.InnerException is OperationCanceledException)
            {
                // On a timeout this code has no reply, so it reports TIMEOUT with a null response
                // and has no provider transaction id.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, timEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            catch (Exception ex)
            {
                // Other failures, including an unreadable reply, report SUBSYTEM_EXCEPTION with a
                // null response.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// Used to cancel redeemption of point against regular sales order
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult ReturnPoints(Maritz.MMS.Entities.PointsBank.ReturnPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult returnPointsResponse = null;
            try
            {
                this.marsEvent = iEvent;
                returnPointsResponse = this.InitializeReturnPointsResponse();
                // Only participantIdentity is validated. searchOptions itself is dereferenced
                // here, so a null searchOptions throws before validation and surfaces as
                // PROCESS_FAILURE in the wrapper. Amount, invoice and order id are not required.
                Maritz.MMS.Entities.Core.ServiceStatus validationStatus = this.ValidateReturnPointsRequest(searchOptions.participantIdentity);
                if (validationStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    ProviderObjects.ReturnPointsRequest calvaZoReturnPointsRequest = this.BuildReturnPointsRequest(searchOptions, appData);
                    // Fills returnPointsResponse in place through ref instead of returning a new
                    // object, so the initialized result is the one returned on every path.
                    this.ProcessReturnPointsResponse(calvaZoReturnPointsRequest, searchOptions, appData, ref returnPointsResponse);
                }
                else
                {
                    // A missing account identifier returns PARTICIPANT_ERROR without contacting
                    // the provider.
                    returnPointsResponse.status = validationStatus;
                }
            }
            catch
            {
                throw;
            }
            return returnPointsResponse;
        }

        /// <summary>
        /// Used to set the basic properities which may be used at the end of Return point call at the worst case
        /// </summary>
        /// <returns></returns>
        private Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult InitializeReturnPointsResponse()
        {
            Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult returnPointsResponse = null;
            try
            {
                // Holds no data until the processing step fills status and transaction information
                // through ref.
                returnPointsResponse = new Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult();
            }
            catch
            {
                throw;
            }
            return returnPointsResponse;
        }

        /// <summary>
        /// Used to validate the request of point return.
        /// </summary>
        /// <param name="participantIdentity"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Core.ServiceStatus ValidateReturnPointsRequest(Maritz.MMS.Entities.PointsBank.ParticipantIdentity participantIdentity)
        {
            Maritz.MMS.Entities.Core.ServiceStatus validationStatus = null;
            try
            {
                // Same single requirement as the other participant validators: a non-blank account
                // identifier. A null identity throws.
                if (!string.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    validationStatus = this.PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    validationStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("ReturnPoints - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Maritz.MMS.Entities.Performance.Severity.Critical);
                }
            }
            catch
            {
                throw;
            }
            return validationStatus;
        }
        
        /// <summary>
        /// Bulilds the return points request to be passed on to provider
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <returns></returns>
        private ProviderObjects.ReturnPointsRequest BuildReturnPointsRequest(Maritz.MMS.Entities.PointsBank.ReturnPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData)
        {
            ProviderObjects.ReturnPointsRequest calvaZoReturnPointsRequest = null;
            try
            {
                // Null searchOptions yields a null request, and null returnDetails an empty one.
                // Through ReturnPoints, searchOptions has already been dereferenced.
                if (searchOptions != null)
                {
                    calvaZoReturnPointsRequest = new ProviderObjects.ReturnPointsRequest();

                    if (searchOptions.returnDetails != null)
                    {
                        // Amount is -1 when returnInformation or pointAmount is missing, and
                        // InvoiceNumber is an empty string when returnInformation is missing.
                        calvaZoReturnPointsRequest.Amount = searchOptions.returnDetails.returnInformation != null ? searchOptions.returnDetails.returnInformation.pointAmount.HasValue ? Convert.ToDecimal(searchOptions.returnDetails.returnInformation.pointAmount) : -1 : -1;
                        calvaZoReturnPointsRequest.InvoiceNumber = searchOptions.returnDetails.returnInformation != null ? searchOptions.returnDetails.returnInformation.invoiceId : string.Empty;
                        // An empty or missing reference code gives Guid.Empty. A non-empty value
                        // must parse as a GUID in a standard text form, or Guid.Parse throws
                        // FormatException. That exception has no special handling and ends as
                        // PROCESS_FAILURE.
                        calvaZoReturnPointsRequest.OriginalTransactionExecutionId = searchOptions.returnDetails.returnInformation != null ? !string.IsNullOrEmpty(searchOptions.returnDetails.returnInformation.originalTransactionReferenceCode) ? Guid.Parse(searchOptions.returnDetails.returnInformation.originalTransactionReferenceCode) : Guid.Empty : Guid.Empty;
                        // The order number comes from returnOrderInformation, not from
                        // orderInformation. It uses the same long.MinValue fallback, and
                        // non-numeric text throws FormatException.
                        calvaZoReturnPointsRequest.OrderNumber = searchOptions.returnDetails.returnOrderInformation != null ? (!string.IsNullOrEmpty(searchOptions.returnDetails.returnOrderInformation.currentOrderId) ? Convert.ToInt64(searchOptions.returnDetails.returnOrderInformation.currentOrderId) : long.MinValue) : long.MinValue;
                        // Fixed transaction code sent with every return, distinct from the redeem
                        // code.
                        calvaZoReturnPointsRequest.TransactionCode = "REWARDSTUDIO.RETURN";
                    }
                }
            }
            catch
            {
                throw;
            }
            return calvaZoReturnPointsRequest;
        }

        /// <summary>
        /// After reacing API response processes the response
        /// </summary>
        /// <param name="pReturnPointsRequest"></param>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="returnPointResponse"></param>
        private void ProcessReturnPointsResponse(ProviderObjects.ReturnPointsRequest pReturnPointsRequest, Maritz.MMS.Entities.PointsBank.ReturnPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, ref Maritz.MMS.Entities.PointsBank.ReturnPointsSearchResult returnPointResponse)
        {
            try
            {
                Maritz.MMS.Entities.Core.ServiceStatus remoteServiceStatus = null;
                // remoteServiceStatus is declared inside the try and filled only by the invoker's
                // out parameter.
                ProviderObjects.ReturnPointsResponse calvaZoReturnPointsResponse = this.InvokeCalvaZoForReturnPoint(pReturnPointsRequest, searchOptions, appData, out remoteServiceStatus);

                // Only a completed exchange leads to reading the response. Transport failures go
                // straight to the else branch.
                if (remoteServiceStatus.StatusCode == this.GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (calvaZoReturnPointsResponse != null)
                    {
                        // A non-empty Message is mapped through the provider error code, as on the
                        // other paths.
                        if (!string.IsNullOrEmpty(calvaZoReturnPointsResponse.Message))
                        {
                            returnPointResponse.status = this.GetMarsStatusFromCalvaZoResponse(calvaZoReturnPointsResponse.ErrorCode.ToString(), calvaZoReturnPointsResponse.Message);
                        }
                        else
                        {
                            returnPointResponse.transactionInformation = new Maritz.MMS.Entities.PointsBank.TransactionInformation();
                            // The provider's TransactionExecutionId for the return is handed back
                            // as the reference code.
                            returnPointResponse.transactionInformation.transactionReferenceCode = calvaZoReturnPointsResponse.TransactionExecutionId;
                            returnPointResponse.status = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                        }
                    }
                }
                else
                {
                    // The caller's result receives TIMEOUT or SUBSYTEM_EXCEPTION directly, with no
                    // transaction information.
                    returnPointResponse.status = remoteServiceStatus;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// This method is used to invoke the Remote API to return points.
        /// </summary>
        /// <param name="returnPointRequest"></param>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="serviceCallStatus"></param>
        /// <returns></returns>
        private ProviderObjects.ReturnPointsResponse InvokeCalvaZoForReturnPoint(ProviderObjects.ReturnPointsRequest returnPointRequest, Maritz.MMS.Entities.PointsBank.ReturnPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, out Maritz.MMS.Entities.Core.ServiceStatus serviceCallStatus)
        {
            ProviderObjects.ReturnPointsResponse returnPointResponse = null;
            serviceCallStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
            string baseAddress = string.Empty;
            string passwordToSend = string.Empty;
            if (ConfigurationManager.AppSettings["BaseAddress"] != null)
            {
                baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
            }
            
            try
            {
                // Recorded under the "AccountReturn" operation name.
                this.InitializeProviderEvent(this.marsEvent, "AccountReturn");
                EventServiceHelper.MakeLogEntry("Sending ReturnPoints request to CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, returnPointRequest, Maritz.MMS.Entities.Performance.Severity.Verbose);
                this.providerEvent.StartDateTime = DateTime.Now;
                dynamic httpResponseContent;
                using (HttpClient client = new HttpClient())
                {
                    // Same credential rebuild as in the redeem call. An empty passwordToSend
                    // remains if searchOptions, its identity or appData is null.
                    if (searchOptions != null && searchOptions.participantIdentity != null && appData != null)
                    {
                        passwordToSend = string.Format("{0}:{1}", searchOptions.participantIdentity.accountIdentifier, (appData.GetAttributeValueByCd("ClientIdentifier") != null ? appData.GetAttributeValueByCd("ClientIdentifier") : string.Empty));
                        passwordToSend = Convert.ToBase64String(Encoding.Default.GetBytes(passwordToSend));
                    }

                    int timeOut;
                    // TimeOut setting in milliseconds, defaulting to 60000.
                    client.Timeout = int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out timeOut) ? TimeSpan.FromMilliseconds(timeOut) : TimeSpan.FromMilliseconds(60000);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", passwordToSend);
                    client.BaseAddress = new Uri(baseAddress);
                    // PUTs the return request as JSON to the relative ReturnPointsUri and blocks
                    // on .Result.
                    HttpResponseMessage httpResponse = client.PutAsJsonAsync(ConfigurationManager.AppSettings["ReturnPointsUri"], returnPointRequest).Result;
                    httpResponseContent = httpResponse.Content.ReadAsAsync<object>().Result;

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        returnPointResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ReturnPointsResponse>(httpResponseContent.ToString());
                    }
                    else
                    {
                        // An error body is copied onto a ReturnPointsResponse so the caller checks
                        // Message in one place.
                        ProviderObjects.ErrorResponse remoteErrorResponse = this.serializer.Deserialize<CalvaZo.ProviderObjects.ErrorResponse>(httpResponseContent.ToString());
                        returnPointResponse = new CalvaZo.ProviderObjects.ReturnPointsResponse();
                        returnPointResponse.ErrorCode = remoteErrorResponse.ErrorCode;
                        returnPointResponse.Message = remoteErrorResponse.Message;
                    }
                }

                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Complete);

                EventServiceHelper.MakeLogEntry("Received ReturnPoints Response from CalvaZo", this.providerEvent, AppDomain.CurrentDomain.FriendlyName, httpResponseContent.ToString(), Maritz.MMS.Entities.Performance.Severity.Verbose);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
            }
            catch (AggregateException timEx) when (timEx.InnerException is OperationCanceledException)
            {
                // A timeout closes the provider event as Failure and reports TIMEOUT.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, timEx, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            catch (Exception ex)
            {
                // Any other exception reports SUBSYTEM_EXCEPTION, and the response stays null.
                this.UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode.Failure);
                serviceCallStatus = this.PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Maritz.MMS.Entities.Performance.Severity.Critical);
            }
            return returnPointResponse;
        }
        
        /// <summary>
        /// Initialize event
        /// </summary>
        /// <param name="serviceCode"></param>
        /// <param name="clientName"></param>
        /// <param name="parentEvent"></param>
        /// <returns></returns>
        private Maritz.MMS.Entities.Performance.Interfaces.IEvent InitializeEvent(string serviceCode, string clientName, Maritz.MMS.Entities.Performance.Interfaces.IEvent parentEvent)
        {
            Maritz.MMS.Entities.Performance.Interfaces.IEvent eventInformation = null;
            try
            {
                // Builds a child event with a new EventID, the parent's TransactionID for
                // correlation, and a ServiceID looked up from the service code. parentEvent must
                // not be null, because its TransactionID is read. ParentEvent is set only when the
                // parent is an MMSEvent and is null otherwise.
                eventInformation = new Maritz.MMS.Entities.Performance.MMSEvent();
                eventInformation.ParentEvent = parentEvent as Maritz.MMS.Entities.Performance.MMSEvent;
                eventInformation.EventID = Guid.NewGuid();
                eventInformation.TransactionID = parentEvent.TransactionID;
                eventInformation.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                eventInformation.ClientName = clientName;
                // The StartDateTime set here is overwritten by each Invoke method after the
                // request has been logged.
                eventInformation.StartDateTime = DateTime.Now;
                eventInformation.Mode = Maritz.MMS.Entities.Performance.Mode.Start;
            }
            catch
            {
                throw;
            }
            return eventInformation;
        }

        /// <summary>
        /// Initialize the provider event
        /// </summary>
        /// <param name="parentEvent"></param>
        /// <param name="operationName"></param>
        private void InitializeProviderEvent(Maritz.MMS.Entities.Performance.Interfaces.IEvent parentEvent, string operationName)
        {
            try
            {
                // The service code is the fixed client name, a dot, and operationName, so each
                // provider operation maps to its own ServiceID.
                string clientServiceName = "CalvaZo";
                // ClientName is read from marsEvent rather than from parentEvent. Every caller
                // shown passes marsEvent as parentEvent, so both are the same object.
                this.providerEvent = this.InitializeEvent(clientServiceName + "." + operationName, this.marsEvent.ClientName, parentEvent);
                Maritz.MMS.Entities.Performance.MMSEvent mmsEvent = this.providerEvent as Maritz.MMS.Entities.Performance.MMSEvent;
                // Records the event in Start mode. UpdateProviderEvent records it again later with
                // its end time and final mode.
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Update the provider event
        /// </summary>
        private void UpdateProviderEvent(Maritz.MMS.Entities.Performance.Mode mode)
        {
            try
            {
                // Sets the end time and mode on the current providerEvent, then records it again.
                // This only works after InitializeProviderEvent has run for the same exchange.
                this.providerEvent.EndDateTime = DateTime.Now;
                this.providerEvent.Mode = mode;
                Maritz.MMS.Entities.Performance.MMSEvent mmsEvent = this.providerEvent as Maritz.MMS.Entities.Performance.MMSEvent;
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Populates the status variable
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="parameters"></param>
        /// <param name="populateDetailedMessage"></param>
        /// <returns>Service Status object</returns>
        private Maritz.MMS.Entities.Core.ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            int statusCode = 0;
            string detailedMessage;
            Maritz.MMS.Entities.Core.ServiceStatus remoteStatus = null;
            try
            {
                remoteStatus = new Maritz.MMS.Entities.Core.ServiceStatus();
                remoteStatus.DetailedMessage = new Collection<string>();
                // errorMessage is expected as "code|detailed message|status message". Both
                // settings of populateDetailedMessage read the third part, so a string with fewer
                // than three parts throws IndexOutOfRangeException.
                string[] result = errorMessage.Split('|');
                if (result.Length > 0)
                {
                    // A non-numeric code part yields status code 0.
                    remoteStatus.StatusCode = int.TryParse(result[0], out statusCode) ? statusCode : 0;
                    if (populateDetailedMessage)
                    {
                        // Skipped when populateDetailedMessage is false, which leaves
                        // DetailedMessage empty so GetMarsStatusFromCalvaZoResponse can add the
                        // provider's own message as the only entry.
                        detailedMessage = result[1];
                        if (parameters != null)
                        {
                            // For the template "42|Call {ExternalServiceCallName} failed|Error"
                            // and the pair ExternalServiceCallName→X, the detail becomes "Call X
                            // failed". Braces are removed only inside this loop, so they remain
                            // when parameters is null or empty.
                            foreach (KeyValuePair<string, string> parameter in parameters)
                            {
                                // Replacement works on the plain key text, not on the braced
                                // placeholder. Braces are then stripped from the whole message,
                                // including any a parameter value brought in.
                                detailedMessage = detailedMessage.Replace(parameter.Key, parameter.Value);
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }
                        remoteStatus.DetailedMessage.Add(detailedMessage);
                    }
                    // The third part becomes StatusMessage, separate from the detail text.
                    remoteStatus.StatusMessage = result[2];
                }
            }
            catch
            {
                throw;
            }
            return remoteStatus;
        }

        /// <summary>
        /// This method is used to create a Status based on a input message and status codes.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="parameters"></param>
        /// <param name="populateDetailedMessage"></param>
        /// <param name="displayMessage"></param>
        /// <returns>Service Status object</returns>
        private Maritz.MMS.Entities.Core.ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage, string displayMessage)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteStatus = null;
            try
            {
                // Same parsing as the three-argument overload, with DisplayMessage set afterwards
                // on the resulting status.
                remoteStatus = this.PopulateStatus(errorMessage, parameters, populateDetailedMessage);
                remoteStatus.DisplayMessage = displayMessage;
            }
            catch
            {
                throw;
            }
            return remoteStatus;
        }

        /// <summary>
        /// This method is used to fetch the StatusCode based on the specified ErrorMessage.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            // Returns 0 for null or blank input or a non-numeric first part, and "42|text|text"
            // gives 42. Only the first part is read, so unlike PopulateStatus a one-part string is
            // accepted.
            long statusCode = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    string[] result = errorMessage.Split('|');
                    if (result.Length > 0)
                    {
                        long.TryParse(result[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }
            return statusCode;
        }
        
        /// <summary>
        /// Maps the provider's error code, compared as text, to an ErrorFields status. Every branch
        /// passes false for populateDetailedMessage, so the template detail is skipped and the
        /// provider's message is the only detailed message.
        /// </summary>
        private Maritz.MMS.Entities.Core.ServiceStatus GetMarsStatusFromCalvaZoResponse(string errorCode, string message)
        {
            Maritz.MMS.Entities.Core.ServiceStatus remoteStatus = null;
            try
            {
                switch (errorCode)
                {
                    // Codes 1, 9 and 7 all map to AUTHENTICATION_FAILURE.
                    case "1":
                    case "9":
                    case "7":
                        remoteStatus = this.PopulateStatus(ErrorFields.AUTHENTICATION_FAILURE, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Code 2 maps to PAYMENT_POINTS_ERROR.
                    case "2":
                        remoteStatus = this.PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Code 3 maps to FAILOVER_SUCCESS. It is reached only because the reply
                    // carried a Message, and callers return this status as is.
                    case "3":
                        remoteStatus = this.PopulateStatus(ErrorFields.FAILOVER_SUCCESS, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Code 4 maps to PARTICIPANT_ERROR, the same status that local validation uses
                    // for a missing account identifier.
                    case "4":
                        remoteStatus = this.PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Codes 5 and 8 share PAYMENT_ERROR.
                    case "5":
                    case "8":
                        remoteStatus = this.PopulateStatus(ErrorFields.PAYMENT_ERROR, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Code 6 maps to INVALID_REQUEST.
                    case "6":
                        remoteStatus = this.PopulateStatus(ErrorFields.INVALID_REQUEST, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    case "99":
                        remoteStatus = this.PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                    // Code 99 and any unlisted code, including an empty string, give UNKNOWN_ERROR
                    // with the provider's message attached.
                    default:
                        remoteStatus = this.PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        remoteStatus.DetailedMessage.Add(message);
                        break;
                }
            }
            catch
            {
                throw;
            }
            return remoteStatus;
        }
        #endregion

        #region Destructors and Dispose
        /// <summary>
        /// Destructor of this class
        /// </summary>
        ~CalvaZoPointBankService()
        {
            // Finalizer path. It calls Dispose(false), which only sets the flag. Each HttpClient
            // is already disposed by its own using block.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            // SuppressFinalize after an explicit Dispose stops the finalizer from running for this
            // instance.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposeManagedResources)
        {
            // disposeManagedResources is not consulted. Both paths only mark the instance
            // disposed, once.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }
        #endregion

        #region Not Implemented
        
        /// <summary>
        /// This method is used to cancel points transactions pending to be processed
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult CancelPoints(Maritz.MMS.Entities.PointsBank.CancelPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult cancelPointsResult = null;
            try
            {
                // Stores the event only so the verbose log below is attached to it. No provider
                // call is made.
                this.marsEvent = iEvent;
                cancelPointsResult = new Maritz.MMS.Entities.PointsBank.CancelPointsSearchResult();
                // NOT_IMPLEMENTED with null parameters keeps the template's detail text unchanged,
                // braces included.
                cancelPointsResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // Logs the whole result object at Verbose, so each not-implemented request leaves
                // a trace under the caller's event.
                EventServiceHelper.MakeLogEntry("CancelPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, cancelPointsResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return cancelPointsResult;
        }

        /// <summary>
        /// This method is used to reverse transactions already posted.
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult ReversePoints(Maritz.MMS.Entities.PointsBank.ReversePointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult reversePointsResult = null;
            try
            {
                // Reversal is not sent to the provider. The event is stored only for the log
                // entry.
                this.marsEvent = iEvent;
                reversePointsResult = new Maritz.MMS.Entities.PointsBank.ReversePointsSearchResult();
                // The caller gets NOT_IMPLEMENTED with the template's detail text and status
                // message.
                reversePointsResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, reversePointsResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return reversePointsResult;
        }

        /// <summary>
        /// Used to issue points outside point sales process
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult IssuePoints(Maritz.MMS.Entities.PointsBank.IssuePointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult issuePointsResult = null;
            try
            {
                // Issuing points has no provider call here. The stored event serves only the
                // verbose log.
                this.marsEvent = iEvent;
                issuePointsResult = new Maritz.MMS.Entities.PointsBank.IssuePointsSearchResult();
                // NOT_IMPLEMENTED status with its detail message filled from the template.
                issuePointsResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, issuePointsResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return issuePointsResult;
        }

        /// <summary>
        /// Get the participant transaction history with all transaction details
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.TransactionSearchResult TransactionHistory(Maritz.MMS.Entities.PointsBank.TransactionSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.TransactionSearchResult transactionHistoryResult = null;
            try
            {
                // Transaction history is not fetched, and the result carries only the status.
                this.marsEvent = iEvent;
                transactionHistoryResult = new Maritz.MMS.Entities.PointsBank.TransactionSearchResult();
                // NOT_IMPLEMENTED, built like the other stubs with no parameter substitution.
                transactionHistoryResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return transactionHistoryResult;
        }

        /// <summary>
        /// Used to put participant account on hold
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult HoldPoints(Maritz.MMS.Entities.PointsBank.HoldPointsSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult holdPointsResult = null;
            try
            {
                // Holding points is not supported, so the account is left untouched.
                this.marsEvent = iEvent;
                holdPointsResult = new Maritz.MMS.Entities.PointsBank.HoldPointsSearchResult();
                // NOT_IMPLEMENTED is returned, and callers must read the status to learn that
                // nothing happened.
                holdPointsResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, holdPointsResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return holdPointsResult;
        }

        /// <summary>
        /// Check whether the points bank system up or not.
        /// </summary>
        /// <param name="searchOptions"></param>
        /// <param name="appData"></param>
        /// <param name="iEvent"></param>
        /// <returns></returns>
        public Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult ServiceStatusCheck(Maritz.MMS.Entities.PointsBank.ServiceStatusCheckSearchOptions searchOptions, MarsFramework.Entities.ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult serviceStatusCheckResult = null;
            try
            {
                // No health probe is sent, so this stub cannot report whether the provider is up.
                this.marsEvent = iEvent;
                serviceStatusCheckResult = new Maritz.MMS.Entities.PointsBank.ServiceStausSearchResult();
                // NOT_IMPLEMENTED rather than an availability result, logged at Verbose below.
                serviceStatusCheckResult.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, serviceStatusCheckResult, Maritz.MMS.Entities.Performance.Severity.Verbose);
            }
            catch
            {
                throw;
            }
            return serviceStatusCheckResult;
        }
        #endregion
    }
}
