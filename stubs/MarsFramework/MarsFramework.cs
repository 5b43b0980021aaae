// Stand-in for the MARS host framework (MarsFramework.*): only the members the CalvaZo plug-in calls.
// The real framework is the maker's and is not part of this project.
using System;
using System.Collections.Generic;
using System.Linq;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.Performance.Interfaces;
using Maritz.MMS.Entities.PointsBank;

namespace MarsFramework
{
    /// <summary>Statuses as "code|detailed message|status message".</summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "100|The request was processed successfully.|Success";
        public const string PROCESS_FAILURE = "200|The call to {ExternalServiceCallName} failed with error code {ErrorCode}: {ErrorDescription}.|Process Failure";
        public const string PARTICIPANT_ERROR = "300|The participant is missing or unknown.|Participant Error";
        public const string DATA_VALIDATION_ERROR = "310|The request is missing required data.|Data Validation Error";
        public const string TIMEOUT = "400|The points bank did not answer in time.|Timeout";
        public const string SUBSYTEM_EXCEPTION = "410|The points bank could not be reached.|Subsystem Exception";
        public const string NOT_IMPLEMENTED = "500|This operation is not implemented by the points bank.|Not Implemented";
        public const string AUTHENTICATION_FAILURE = "600|The points bank refused the credentials.|Authentication Failure";
        public const string PAYMENT_POINTS_ERROR = "700|The participant does not have enough points.|Payment Points Error";
        public const string FAILOVER_SUCCESS = "710|The points bank answered from its failover.|Failover Success";
        public const string PAYMENT_ERROR = "720|The points bank could not take the payment.|Payment Error";
        public const string INVALID_REQUEST = "800|The points bank refused the request as invalid.|Invalid Request";
        public const string UNKNOWN_ERROR = "900|The points bank answered with an unknown error.|Unknown Error";
    }
}

namespace MarsFramework.Interfaces
{
    public interface IPointsBankImpl : IDisposable
    {
        AccountInfoSearchResult AccountInfo(MarsFramework.Entities.ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(MarsFramework.Entities.ImplementationDataObject data);
        DemographicsSearchResult Demographics(MarsFramework.Entities.ImplementationDataObject data);
        PointBalanceSearchResult PointBalance(MarsFramework.Entities.ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(MarsFramework.Entities.ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(MarsFramework.Entities.ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(MarsFramework.Entities.ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(MarsFramework.Entities.ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(MarsFramework.Entities.ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(MarsFramework.Entities.ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(MarsFramework.Entities.ImplementationDataObject data);
    }
}

namespace MarsFramework.Entities
{
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }

    /// <summary>The host's attributes for the client program.</summary>
    public class ApplicationData
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public string GetAttributeValueByCd(string code)
        {
            string value;
            return this.Attributes.TryGetValue(code, out value) ? value : null;
        }
    }
}

namespace MarsFramework.Helpers
{
    /// <summary>Writes each log entry and event as one line on standard error.</summary>
    public static class EventServiceHelper
    {
        public static void MakeLogEntry(string title, IEvent iEvent, Exception exception, string source, Severity severity)
        {
            Write(severity + " " + title, iEvent, source, exception.GetType().Name + ": " + exception.Message);
        }

        public static void MakeLogEntry(string title, IEvent iEvent, string source, object message, Severity severity)
        {
            Write(severity + " " + title, iEvent, source, message);
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            Write("Event " + mmsEvent.ServiceID + " " + mmsEvent.Mode, mmsEvent, mmsEvent.ClientName, null);
        }

        public static string GetServiceIdFromServiceCode(string serviceCode)
        {
            return serviceCode;
        }

        private static void Write(string title, IEvent iEvent, string source, object message)
        {
            string eventId = iEvent != null ? iEvent.EventID.ToString() : "-";
            string[] text = Convert.ToString(message).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Console.Error.WriteLine("{0} [{1}] {2} {3}: {4}", DateTime.Now.ToString("o"), source, eventId, title, string.Join(" ", text.Select(line => line.Trim())));
        }
    }
}
