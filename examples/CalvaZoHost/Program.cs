// Example host: does the MARS host's part for the CalvaZo plug-in and no more. It builds the
// operation's MethodData from the command line, calls the plug-in through IPointsBankImpl and
// prints the result as JSON.
using System;
using System.Configuration;
using System.Web.Script.Serialization;
using CalvaZo;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework.Entities;
using MarsFramework.Interfaces;

namespace CalvaZoHost
{
    /// <summary>
    /// Entry point for a console run: it reads the operation name and its arguments, calls the
    /// CalvaZo service once, and exits.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error both when fewer than two arguments are given and when the
        /// operation name is not recognised; both cases exit with code 2.
        /// </summary>
        private const string Usage = "usage: CalvaZoHost <Operation> <account> [orderId invoiceId points [originalTransactionReferenceCode]]\n"
            + "operations: AccountInfo Demographics PointBalance RedeemPoints ReturnPoints CancelPoints ReversePoints IssuePoints TransactionHistory HoldPoints ServiceStatusCheck";

        /// <summary>
        /// Returns 0 after printing the serialized result, or 2 on a usage error; exceptions thrown
        /// by the service are not caught here.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // args[0] is the operation and args[1] the account; the operation name is only checked
            // at the switch, after all the request data has been built.
            ParticipantIdentity identity = new ParticipantIdentity { accountIdentifier = args[1] };
            string orderId = args.Length > 2 ? args[2] : null;
            string invoiceId = args.Length > 3 ? args[3] : null;
            decimal points;
            // A missing or unparseable fifth argument leaves the amount null rather than failing;
            // TryParse uses the current culture, so "150" gives 150 and "abc" gives null.
            decimal? pointAmount = args.Length > 4 && decimal.TryParse(args[4], out points) ? points : (decimal?)null;
            string original = args.Length > 5 ? args[5] : null;

            ImplementationDataObject data = new ImplementationDataObject();
            data.appData = new ApplicationData();
            // A missing ClientIdentifier app setting yields null here rather than an error.
            data.appData.Attributes["ClientIdentifier"] = ConfigurationManager.AppSettings["ClientIdentifier"];
            // Fresh event and transaction Guids are made on every run, so no two invocations share
            // an identifier.
            data.iEvent = new MMSEvent { EventID = Guid.NewGuid(), TransactionID = Guid.NewGuid(), ClientName = "CalvaZoHost", StartDateTime = DateTime.Now, Mode = Mode.Start };

            object result;
            // The using block disposes the service after the switch, including when the default
            // case returns early.
            using (IPointsBankImpl pointsBank = new CalvaZoPointBankService())
            {
                // Names match exactly and case-sensitively, so "accountinfo" falls to the default
                // case.
                switch (args[0])
                {
                    // The three lookup operations send only the account identity; any order,
                    // invoice or points arguments are ignored.
                    case "AccountInfo": data.MethodData = identity; result = pointsBank.AccountInfo(data); break;
                    case "Demographics": data.MethodData = identity; result = pointsBank.Demographics(data); break;
                    case "PointBalance": data.MethodData = identity; result = pointsBank.PointBalance(data); break;
                    case "RedeemPoints":
                        // Order id, invoice id and amount go into nested redemption details, and
                        // any that were not supplied stay null.
                        data.MethodData = new RedeemPointsSearchOptions
                        {
                            participantIdentity = identity,
                            redemptionDetails = new RedemptionDetails
                            {
                                orderInformation = new OrderInformation { currentOrderId = orderId },
                                redemptionInformation = new RedemptionInformation { invoiceId = invoiceId, pointAmount = pointAmount }
                            }
                        };
                        result = pointsBank.RedeemPoints(data);
                        break;
                    case "ReturnPoints":
                        // ReturnPoints is the only operation that uses the sixth argument, passed
                        // as the original transaction reference code.
                        data.MethodData = new ReturnPointsSearchOptions
                        {
                            participantIdentity = identity,
                            returnDetails = new ReturnDetails
                            {
                                returnOrderInformation = new OrderInformation { currentOrderId = orderId },
                                returnInformation = new ReturnInformation { invoiceId = invoiceId, pointAmount = pointAmount, originalTransactionReferenceCode = original }
                            }
                        };
                        result = pointsBank.ReturnPoints(data);
                        break;
                    // The remaining operations are sent empty option objects, so not even the
                    // account argument reaches them.
                    case "CancelPoints": data.MethodData = new CancelPointsSearchOptions(); result = pointsBank.CancelPoints(data); break;
                    case "ReversePoints": data.MethodData = new ReversePointsSearchOptions(); result = pointsBank.ReversePoints(data); break;
                    case "IssuePoints": data.MethodData = new IssuePointsSearchOptions(); result = pointsBank.IssuePoints(data); break;
                    case "TransactionHistory": data.MethodData = new TransactionSearchOptions(); result = pointsBank.TransactionHistory(data); break;
                    case "HoldPoints": data.MethodData = new HoldPointsSearchOptions(); result = pointsBank.HoldPoints(data); break;
                    case "ServiceStatusCheck": data.MethodData = new ServiceStatusCheckSearchOptions(); result = pointsBank.ServiceStatusCheck(data); break;
                    default:
                        Console.Error.WriteLine(Usage);
                        return 2;
                }
            }
            // JavaScriptSerializer writes the result's public properties as a single JSON line to
            // standard output.
            Console.WriteLine(new JavaScriptSerializer().Serialize(result));
            return 0;
        }
    }
}
