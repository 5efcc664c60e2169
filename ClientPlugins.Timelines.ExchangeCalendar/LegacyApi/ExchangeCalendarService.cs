/*
 * Queries an Exchange Web Services endpoint over SOAP for the calendar entries that the given user
 * can see between two dates. GetCalendarItems builds an HTTPS binding with basic credentials from
 * the configured address, and a calendar view capped at 10000 entries. FindCalendarItems takes
 * both and issues one shallow FindItem against the calendar folder, asking for all properties. It
 * reads only the first response message, because only one folder is queried. A non-success
 * response becomes an exception carrying the service's code and text, and an empty result becomes
 * an empty array.
 */
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            Uri serviceAddress = new Uri(AppSettings.Default.EwsAddress);
            BasicHttpBinding serviceBinding = new BasicHttpBinding();
            // Transport security wraps the exchange in TLS so the basic credentials are not sent
            // in clear text, which means the configured address must use https.
            serviceBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            serviceBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            EndpointAddress endpointAddress = new EndpointAddress(serviceAddress);
            ExchangeServicePortTypeClient service = new ExchangeServicePortTypeClient(serviceBinding, endpointAddress);
            service.ClientCredentials.UserName.UserName = username;
            service.ClientCredentials.UserName.Password = password;
            CalendarViewType calendarView = new CalendarViewType();
            calendarView.StartDate = from;
            calendarView.EndDate = to;
            calendarView.MaxEntriesReturned = 10000;
            // XmlSerializer omits optional value-type elements unless their Specified companion is
            // true, so without this the 10000 cap would never be sent.
            calendarView.MaxEntriesReturnedSpecified = true;
            return FindCalendarItems(service, calendarView);
        }

        private static IEnumerable<CalendarItemType> FindCalendarItems(ExchangeServicePortTypeClient service, CalendarViewType calendarView)
        {
            FindItemType findItem = new FindItemType();
            findItem.ItemShape = new ItemResponseShapeType()
            {
                BaseShape = DefaultShapeNamesType.AllProperties
            };
            // A calendar view makes Exchange expand recurring meetings into individual occurrences
            // within StartDate and EndDate.
            findItem.Item = calendarView;
            findItem.ParentFolderIds = new BaseFolderIdType[]
            {
                new DistinguishedFolderIdType()
            };
            findItem.Traversal = ItemQueryTraversalType.Shallow;
            ((DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
            // The null arguments leave the optional SOAP headers unset, and returned times are
            // requested with seconds precision.
            FindItemResponse findItemResponse = service.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
            if (findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception($"Error retrieving calendar items: {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].ResponseCode} - {findItemResponse.FindItemResponse1.ResponseMessages.Items[0].MessageText}");
            }
            ArrayOfRealItemsType arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // Items is null when nothing falls in the range, so an empty array is returned and
            // callers can enumerate without a null check.
            if (arrayOfRealItemsType.Items == null)
            {
                return new CalendarItemType[0];
            }
            // Cast is deferred, so each element is converted only as the caller enumerates the
            // result.
            return arrayOfRealItemsType.Items.Cast<CalendarItemType>();
        }
    }
}
