// Stand-in for the MARS entity library (Maritz.MMS.Entities.*): only the members the CalvaZo plug-in calls.
// The real library is the maker's and is not part of this project.
using System;
using System.Collections.ObjectModel;

namespace Maritz.MMS.Entities.Core
{
    public class ServiceStatus
    {
        public int StatusCode { get; set; }
        public string StatusMessage { get; set; }
        public string DisplayMessage { get; set; }
        public Collection<string> DetailedMessage { get; set; }
    }
}

namespace Maritz.MMS.Entities.Performance.Interfaces
{
    public interface IEvent
    {
        Maritz.MMS.Entities.Performance.MMSEvent ParentEvent { get; set; }
        Guid EventID { get; set; }
        Guid TransactionID { get; set; }
        string ServiceID { get; set; }
        string ClientName { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime EndDateTime { get; set; }
        Maritz.MMS.Entities.Performance.Mode Mode { get; set; }
    }
}

namespace Maritz.MMS.Entities.Performance
{
    public enum Severity { Critical, Verbose }

    public enum Mode { Start, Complete, Failure }

    public class MMSEvent : Interfaces.IEvent
    {
        public MMSEvent ParentEvent { get; set; }
        public Guid EventID { get; set; }
        public Guid TransactionID { get; set; }
        public string ServiceID { get; set; }
        public string ClientName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Mode Mode { get; set; }
    }
}

namespace Maritz.MMS.Entities.Participant
{
    public enum PhoneType { Home }

    public class IndividualInformation
    {
        public ParticipantDemographics contactInformation { get; set; }
    }

    public class ParticipantDemographics
    {
        public ContactName contactName { get; set; }
        public string emailAddress { get; set; }
        public Collection<ContactNumber> contactNumbers { get; set; }
        public Collection<Address> addresses { get; set; }
    }

    public class ContactName
    {
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
    }

    public class ContactNumber
    {
        public string phoneNumber { get; set; }
        public PhoneType phoneType { get; set; }
    }

    public class Address
    {
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string city { get; set; }
        public string stateProvince { get; set; }
        public string postalCode { get; set; }
        public string countryCode { get; set; }
    }
}

namespace Maritz.MMS.Entities.PointsBank
{
    using Maritz.MMS.Entities.Core;

    public class ParticipantIdentity
    {
        public string accountIdentifier { get; set; }
    }

    public class Participant
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ParticipantPointBalance pointBalance { get; set; }
        public Maritz.MMS.Entities.Participant.IndividualInformation contactInformation { get; set; }
    }

    public class ParticipantPointBalance
    {
        public string pointBalance { get; set; }
    }

    public class TransactionInformation
    {
        public string transactionReferenceCode { get; set; }
    }

    public class AccountInfoSearchResult { public ServiceStatus status { get; set; } public Participant participant { get; set; } }
    public class DemographicsSearchResult { public ServiceStatus status { get; set; } public Participant participant { get; set; } }
    public class PointBalanceSearchResult { public ServiceStatus status { get; set; } public Participant participant { get; set; } }
    public class RedeemPointsSearchResult { public ServiceStatus status { get; set; } public TransactionInformation transactionInformation { get; set; } }
    public class ReturnPointsSearchResult { public ServiceStatus status { get; set; } public TransactionInformation transactionInformation { get; set; } }
    public class CancelPointsSearchResult { public ServiceStatus status { get; set; } }
    public class ReversePointsSearchResult { public ServiceStatus status { get; set; } }
    public class IssuePointsSearchResult { public ServiceStatus status { get; set; } }
    public class TransactionSearchResult { public ServiceStatus status { get; set; } }
    public class HoldPointsSearchResult { public ServiceStatus status { get; set; } }
    public class ServiceStausSearchResult { public ServiceStatus status { get; set; } }

    public class OrderInformation
    {
        public string currentOrderId { get; set; }
    }

    public class RedemptionInformation
    {
        public string invoiceId { get; set; }
        public decimal? pointAmount { get; set; }
    }

    public class RedemptionDetails
    {
        public OrderInformation orderInformation { get; set; }
        public RedemptionInformation redemptionInformation { get; set; }
    }

    public class RedeemPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
    }

    public class ReturnInformation
    {
        public decimal? pointAmount { get; set; }
        public string invoiceId { get; set; }
        public string originalTransactionReferenceCode { get; set; }
    }

    public class ReturnDetails
    {
        public ReturnInformation returnInformation { get; set; }
        public OrderInformation returnOrderInformation { get; set; }
    }

    public class ReturnPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ReturnDetails returnDetails { get; set; }
    }

    public class CancelPointsSearchOptions { }
    public class ReversePointsSearchOptions { }
    public class IssuePointsSearchOptions { }
    public class TransactionSearchOptions { }
    public class HoldPointsSearchOptions { }
    public class ServiceStatusCheckSearchOptions { }
}
