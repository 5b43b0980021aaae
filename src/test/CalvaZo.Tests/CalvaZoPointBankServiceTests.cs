/*
 * xUnit tests that drive CalvaZoPointBankService only through IPointsBankImpl, with each call
 * wrapped in an ImplementationDataObject built by the static helpers below. Data, Account, Redeem
 * and Return assemble the requests. AssertStatus checks a result against an ErrorFields string,
 * and Balance reads a balance back through PointBalance rather than from the API directly. Account
 * A1001 is only read, or sent requests the tests expect to be refused, so several tests can assert
 * its balance of 5000 whatever order they run in. The timeout test runs the plug-in in a second
 * AppDomain whose configuration file is rewritten to point at a listener that never answers.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CalvaZo;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Xunit;

namespace CalvaZo.Tests
{
    // Calls the plug-in through IPointsBankImpl as the host does, against the CalvaZo API stand-in
    // that test.sh starts. Tests that change a balance each use an account no other test uses.
    public class CalvaZoPointBankServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so every test gets its own
        /// service instance. It is typed as the interface so calls go through the same members the
        /// host uses.
        /// </summary>
        private readonly IPointsBankImpl pointsBank = new CalvaZoPointBankService();

        private static ImplementationDataObject Data(object methodData)
        {
            // Wraps any request object as MethodData, including null, which the missing-data test
            // relies on. ClientIdentifier comes from the app settings of the AppDomain running the
            // call, so inside the timeout test's domain it is read from the rewritten file. Each
            // call gets fresh event and transaction ids.
            ImplementationDataObject data = new ImplementationDataObject { MethodData = methodData, appData = new ApplicationData() };
            data.appData.Attributes["ClientIdentifier"] = ConfigurationManager.AppSettings["ClientIdentifier"];
            data.iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "CalvaZo.Tests" };
            return data;
        }

        private static ParticipantIdentity Account(string accountIdentifier)
        {
            return new ParticipantIdentity { accountIdentifier = accountIdentifier };
        }

        /// <summary>
        /// Points is nullable so a test can leave the amount out. The order id and invoice id are
        /// passed through unchanged, so null or whitespace values reach the plug-in as given.
        /// </summary>
        private static RedeemPointsSearchOptions Redeem(string account, string orderId, string invoiceId, decimal? points)
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = Account(account),
                redemptionDetails = new RedemptionDetails
                {
                    orderInformation = new OrderInformation { currentOrderId = orderId },
                    redemptionInformation = new RedemptionInformation { invoiceId = invoiceId, pointAmount = points }
                }
            };
        }

        /// <summary>
        /// Always uses order 7002 and invoice RET-1. Only the account, the reference of the
        /// redemption being returned and the amount vary.
        /// </summary>
        private static ReturnPointsSearchOptions Return(string account, string originalTransactionReferenceCode, decimal points)
        {
            return new ReturnPointsSearchOptions
            {
                participantIdentity = Account(account),
                returnDetails = new ReturnDetails
                {
                    returnOrderInformation = new OrderInformation { currentOrderId = "7002" },
                    returnInformation = new ReturnInformation { invoiceId = "RET-1", pointAmount = points, originalTransactionReferenceCode = originalTransactionReferenceCode }
                }
            };
        }

        /// <summary>
        /// Splits an ErrorFields string on '|' and compares its first part with the status code and
        /// its third part with the status message; the middle part is not checked here. For SUCCESS
        /// that means code 100 and message "Success".
        /// </summary>
        private static void AssertStatus(string expected, ServiceStatus status)
        {
            Assert.Equal(int.Parse(expected.Split('|')[0]), status.StatusCode);
            Assert.Equal(expected.Split('|')[2], status.StatusMessage);
        }

        /// <summary>
        /// Reads the balance through the plug-in's PointBalance and parses its string as a decimal,
        /// so every balance check also exercises that operation.
        /// </summary>
        private decimal Balance(string account)
        {
            return decimal.Parse(this.pointsBank.PointBalance(Data(Account(account))).participant.pointBalance.pointBalance);
        }

        [Fact]
        public void AccountInfo_ReturnsTheSeededAccount()
        {
            AccountInfoSearchResult result = this.pointsBank.AccountInfo(Data(Account("A1001")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("A1001", result.participant.participantIdentity.accountIdentifier);
            Assert.Equal(5000m, decimal.Parse(result.participant.pointBalance.pointBalance));
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            // The names are compared as one array, so a mismatch reports all three fields
            // together.
            Assert.Equal(new[] { "Ada", "Maria", "Lovell" }, new[] { contact.contactName.firstName, contact.contactName.middleName, contact.contactName.lastName });
            Assert.Equal("ada.lovell@example.com", contact.emailAddress);
            Assert.Equal("314-555-0101", contact.contactNumbers.Single().phoneNumber);
            Address address = contact.addresses.Single();
            Assert.Equal(new[] { "12 Elm Street", "Suite 4", "Fenton", "MO", "63026", "US" }, new[] { address.addressLine1, address.addressLine2, address.city, address.stateProvince, address.postalCode, address.countryCode });
        }

        [Fact]
        public void Demographics_ReturnsTheContactFields()
        {
            DemographicsSearchResult result = this.pointsBank.Demographics(Data(Account("A1001")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("Lovell", contact.contactName.lastName);
            Assert.Equal("ada.lovell@example.com", contact.emailAddress);
            Assert.Equal("314-555-0101", contact.contactNumbers.Single().phoneNumber);
            Assert.Equal("Fenton", contact.addresses.Single().city);
            // Demographics is expected to fill only the contact data and leave the balance unset.
            Assert.Null(result.participant.pointBalance);
        }

        [Fact]
        public void PointBalance_ReturnsTheSeededBalance()
        {
            PointBalanceSearchResult result = this.pointsBank.PointBalance(Data(Account("A1001")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal(5000m, decimal.Parse(result.participant.pointBalance.pointBalance));
        }

        [Fact]
        public void RedeemPoints_LowersTheBalance()
        {
            // A1002 is used by this test alone. The expected 2200 after redeeming 300 means its
            // seeded balance is 2500.
            RedeemPointsSearchResult result = this.pointsBank.RedeemPoints(Data(Redeem("A1002", "7001", "INV-1", 300)));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // Guid.Parse throws on anything that is not a GUID, which fails the test, so this line
            // checks the format of the reference code.
            Guid.Parse(result.transactionInformation.transactionReferenceCode);
            Assert.Equal(2200m, this.Balance("A1002"));
        }

        [Fact]
        public void ReturnPoints_GivesTheRedeemedPointsBack()
        {
            // A1003 is used by this test alone. Redeeming 200 is expected to leave 1000, so the
            // account starts at 1200, and returning the same 200 brings it back to 1200.
            string redemption = this.pointsBank.RedeemPoints(Data(Redeem("A1003", "7002", "INV-2", 200))).transactionInformation.transactionReferenceCode;
            Assert.Equal(1000m, this.Balance("A1003"));

            ReturnPointsSearchResult result = this.pointsBank.ReturnPoints(Data(Return("A1003", redemption, 200)));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // A return gets its own reference code rather than echoing the redemption's.
            Assert.NotEqual(redemption, result.transactionInformation.transactionReferenceCode);
            Assert.Equal(1200m, this.Balance("A1003"));
        }

        [Fact]
        public void UnimplementedOperations_AnswerNotImplemented()
        {
            // Empty options are enough here, because these operations are expected to answer Not
            // Implemented whatever the request holds.
            ServiceStatus[] statuses =
            {
                this.pointsBank.CancelPoints(Data(new CancelPointsSearchOptions())).status,
                this.pointsBank.ReversePoints(Data(new ReversePointsSearchOptions())).status,
                this.pointsBank.IssuePoints(Data(new IssuePointsSearchOptions())).status,
                this.pointsBank.TransactionHistory(Data(new TransactionSearchOptions())).status,
                this.pointsBank.HoldPoints(Data(new HoldPointsSearchOptions())).status,
                this.pointsBank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions())).status,
            };

            Assert.All(statuses, status => AssertStatus(ErrorFields.NOT_IMPLEMENTED, status));
        }

        [Fact]
        public void BlankAccountIdentifier_IsRefusedBeforeAnyCall()
        {
            // A single space rather than an empty string checks that whitespace-only identifiers
            // count as blank. The return gets a fresh GUID so the account is the only thing wrong
            // with each request.
            ServiceStatus[] statuses =
            {
                this.pointsBank.AccountInfo(Data(Account(" "))).status,
                this.pointsBank.Demographics(Data(Account(" "))).status,
                this.pointsBank.PointBalance(Data(Account(" "))).status,
                this.pointsBank.RedeemPoints(Data(Redeem(" ", "7003", "INV-3", 10))).status,
                this.pointsBank.ReturnPoints(Data(Return(" ", Guid.NewGuid().ToString(), 10))).status,
            };

            // The API's own refusal would carry its message; the plug-in's carries the status's detailed message.
            Assert.All(statuses, status =>
            {
                AssertStatus(ErrorFields.PARTICIPANT_ERROR, status);
                Assert.Equal(ErrorFields.PARTICIPANT_ERROR.Split('|')[1], status.DetailedMessage.Single());
            });
        }

        [Theory]
        [InlineData(null, "INV-4", 10)]
        [InlineData("7004", " ", 10)]
        [InlineData("7004", "INV-4", null)]
        public void RedeemPoints_WithoutOrderInvoiceOrPoints_IsADataValidationError(string orderId, string invoiceId, int? points)
        {
            // Each case leaves out one field on the otherwise valid account A1001: a null order
            // id, a whitespace invoice id or no point amount. The int? argument converts
            // implicitly to the decimal? that Redeem takes.
            RedeemPointsSearchResult result = this.pointsBank.RedeemPoints(Data(Redeem("A1001", orderId, invoiceId, points)));

            AssertStatus(ErrorFields.DATA_VALIDATION_ERROR, result.status);
            // A refused redemption carries no transaction information.
            Assert.Null(result.transactionInformation);
        }

        [Fact]
        public void RedeemPoints_WithANonNumericOrderId_IsAnInvalidInputType()
        {
            // The order id contains letters. The test expects the same Data Validation Error as a
            // missing field, told apart only by the ErrorDescription line in the detailed
            // messages.
            RedeemPointsSearchResult result = this.pointsBank.RedeemPoints(Data(Redeem("A1001", "ORDER-7005", "INV-5", 10)));

            AssertStatus(ErrorFields.DATA_VALIDATION_ERROR, result.status);
            Assert.Contains("ErrorDescription: Invalid Input Type Received", result.status.DetailedMessage);
        }

        [Fact]
        public void ApiRefusals_AreMappedToMarsStatuses()
        {
            // For an unknown account the API's Authorize answers 404 with code 4 and "Account
            // Z9999 not found". The plug-in is expected to pass that text through as the only
            // detailed message.
            ServiceStatus unknownAccount = this.pointsBank.AccountInfo(Data(Account("Z9999"))).status;
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, unknownAccount);
            Assert.Equal("Account Z9999 not found", unknownAccount.DetailedMessage.Single());

            AssertStatus(ErrorFields.PARTICIPANT_ERROR, this.pointsBank.PointBalance(Data(Account("Z9999"))).status);
            // B2001 is expected to be refused on its credentials. The API answers 401 when an
            // account belongs to a different program from the one sent.
            AssertStatus(ErrorFields.AUTHENTICATION_FAILURE, this.pointsBank.Demographics(Data(Account("B2001"))).status);
            // One million points is expected to exceed A1001's balance, which the API refuses with
            // code 2. A return naming a fresh GUID matches no withdrawal and is refused with code
            // 6.
            AssertStatus(ErrorFields.PAYMENT_POINTS_ERROR, this.pointsBank.RedeemPoints(Data(Redeem("A1001", "7006", "INV-6", 1000000))).status);
            AssertStatus(ErrorFields.INVALID_REQUEST, this.pointsBank.ReturnPoints(Data(Return("A1001", Guid.NewGuid().ToString(), 10))).status);
            // None of these refusals may change A1001, which is why the other tests can still
            // expect 5000 from it.
            Assert.Equal(5000m, this.Balance("A1001"));
        }

        [Fact]
        public void ApiThatDoesNotAnswerInTime_IsATimeout()
        {
            // An API that takes the connection and never answers, in a domain whose settings point at it.
            TcpListener silentApi = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. The listener is started but never accepts,
            // so the system completes the connection and the request then waits with no answer.
            silentApi.Start();
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".config");
            // Copies this domain's configuration file, swapping the base address for the
            // listener's endpoint and the quoted TimeOut value for "500". The quotes keep the swap
            // from hitting the same digits elsewhere in the file.
            File.WriteAllText(config, File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace(ConfigurationManager.AppSettings["BaseAddress"], "http://" + silentApi.LocalEndpoint + "/")
                .Replace("\"" + ConfigurationManager.AppSettings["TimeOut"] + "\"", "\"500\""));
            // A second AppDomain is used because ConfigurationManager reads the configuration file
            // of the domain it runs in, and the new domain is given the rewritten file.
            AppDomain host = AppDomain.CreateDomain("SilentApi", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // DoCallBack runs the static method inside the new domain. Its results come back
                // through that domain's data slot as a string array, which can cross the domain
                // boundary by value.
                host.DoCallBack(CallEachOperationInThisDomain);
                // Only the status message is compared: each of the five operations must answer
                // "Timeout".
                Assert.All((string[])host.GetData("statuses"), status => Assert.Equal(ErrorFields.TIMEOUT.Split('|')[2], status));
            }
            finally
            {
                AppDomain.Unload(host);
                silentApi.Stop();
                File.Delete(config);
            }
        }

        private static void CallEachOperationInThisDomain()
        {
            // Created inside the new domain, so any settings the service reads come from the
            // rewritten file rather than from this test's own configuration.
            IPointsBankImpl pointsBank = new CalvaZoPointBankService();
            // Only the status messages are kept, as plain strings, so the calling domain can read
            // them back with GetData.
            AppDomain.CurrentDomain.SetData("statuses", new[]
            {
                pointsBank.AccountInfo(Data(Account("A1001"))).status.StatusMessage,
                pointsBank.Demographics(Data(Account("A1001"))).status.StatusMessage,
                pointsBank.PointBalance(Data(Account("A1001"))).status.StatusMessage,
                pointsBank.RedeemPoints(Data(Redeem("A1001", "7007", "INV-7", 10))).status.StatusMessage,
                pointsBank.ReturnPoints(Data(Return("A1001", Guid.NewGuid().ToString(), 10))).status.StatusMessage,
            });
        }

        [Fact]
        public void MissingMethodData_AnswersProcessFailureInsteadOfThrowing()
        {
            // Data(null) leaves MethodData null for every operation.
            ServiceStatus[] statuses =
            {
                this.pointsBank.AccountInfo(Data(null)).status,
                this.pointsBank.Demographics(Data(null)).status,
                this.pointsBank.PointBalance(Data(null)).status,
                this.pointsBank.RedeemPoints(Data(null)).status,
                this.pointsBank.ReturnPoints(Data(null)).status,
            };

            Assert.All(statuses, status =>
            {
                AssertStatus(ErrorFields.PROCESS_FAILURE, status);
                // The expected text is the PROCESS_FAILURE template with its placeholders filled:
                // ExternalServiceCallName as CalvaZo, ErrorCode as 200 and ErrorDescription as
                // ProcessingError.
                Assert.Equal("The call to CalvaZo failed with error code 200: ProcessingError.", status.DetailedMessage.Single());
            });
        }
    }
}
