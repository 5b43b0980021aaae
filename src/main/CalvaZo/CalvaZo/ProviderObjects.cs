/*
 * Plain request and response shapes exchanged with CalvaZo, with no behaviour of their own. Every
 * response derives from ErrorResponse, so an error code and message can travel alongside any
 * payload. AccountInfoResponse builds on DemographicsResponse, carrying all of its contact fields
 * plus a point balance.
 */
using System;

namespace CalvaZo.ProviderObjects
{
    /// <summary>Identifies the CalvaZo account and its program; sent as the Basic credentials.</summary>
    public class AccountInfoRequest
    {
        public string AccountIdentifier { get; set; }
        public string ProgramId { get; set; }
    }

    public class DemographicsRequest
    {
        /// <summary>
        /// Has the same two fields as AccountInfoRequest.
        /// </summary>
        public string AccountIdentifier { get; set; }
        public string ProgramId { get; set; }
    }

    public class PointBalanceRequest
    {
        public string AccountIdentifier { get; set; }
        public string ProgramId { get; set; }
    }

    public class ErrorResponse
    {
        /// <summary>
        /// Defaults to 0 when the response does not set it.
        /// </summary>
        public int ErrorCode { get; set; }
        public string Message { get; set; }
    }

    public class DemographicsResponse : ErrorResponse
    {
        public string ID { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string RegionCode { get; set; }
        public string PostalCode { get; set; }
        public string CountryCode { get; set; }
    }

    public class AccountInfoResponse : DemographicsResponse
    {
        public decimal PointBalance { get; set; }
    }

    public class PointBalanceResponse : ErrorResponse
    {
        public decimal PointBalance { get; set; }
    }

    public class RedeemPointsRequest
    {
        public decimal Amount { get; set; }
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// The order number is numeric, so a string order id must be converted before it fits here.
        /// </summary>
        public long OrderNumber { get; set; }
        public string TransactionCode { get; set; }
    }

    public class RedeemPointsResponse : ErrorResponse
    {
        /// <summary>
        /// This is a string, whereas ReturnPointsRequest refers to the original execution by Guid,
        /// so it must be parsed before it can be reused there.
        /// </summary>
        public string TransactionExecutionId { get; set; }
    }

    public class ReturnPointsRequest
    {
        public decimal Amount { get; set; }
        public string InvoiceNumber { get; set; }
        /// <summary>
        /// Stays Guid.Empty if no original execution id is assigned.
        /// </summary>
        public Guid OriginalTransactionExecutionId { get; set; }
        public long OrderNumber { get; set; }
        public string TransactionCode { get; set; }
    }

    public class ReturnPointsResponse : ErrorResponse
    {
        public string TransactionExecutionId { get; set; }
    }
}
