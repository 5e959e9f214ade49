// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data), which NuGet does not serve here,
// together with the Exchange server it talks to: an in-memory mailbox store inside the process (Store.cs).
// Only the types and members that the service calls.
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data {
  public enum ExchangeVersion { Exchange2007_SP1 }
  public enum ConnectingIdType { SmtpAddress }
  public enum WellKnownFolderName { Root, Calendar, Inbox, DeletedItems }
  public enum BasePropertySet { IdOnly, FirstClassProperties }
  public enum BodyType { HTML, Text }
  public enum LogicalOperator { And }
  public enum DefaultExtendedPropertySet { PublicStrings }
  public enum MapiPropertyType { String }
  public enum Importance { Low, Normal, High }
  public enum Sensitivity { Normal, Personal, Private, Confidential }
  public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }
  public enum ConflictResolutionMode { AlwaysOverwrite }
  public enum SendInvitationsMode { SendToNone }
  public enum SendInvitationsOrCancellationsMode { SendToNone }
  public enum SendCancellationsMode { SendToNone }
  public enum DeleteMode { MoveToDeletedItems }
  public enum IdFormat { EwsId, HexEntryId }
  /// <summary>
  /// EWS also has the values Day, Weekday and WeekendDay, which this enum lacks.
  /// </summary>
  public enum DayOfTheWeek { Sunday = 0, Monday = 1, Tuesday = 2, Wednesday = 3, Thursday = 4, Friday = 5, Saturday = 6 }
  public enum DayOfTheWeekIndex { First = 0, Second = 1, Third = 2, Fourth = 3, Last = 4 }
  public enum Month { January = 1, February, March, April, May, June, July, August, September, October, November, December }
  public enum ServiceError {
    ErrorItemNotFound, ErrorFolderNotFound, ErrorNonExistentMailbox, ErrorInvalidIdMalformed,
    ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange, ErrorCalendarOccurrenceIsDeletedFromRecurrence
  }

  public class ServiceResponseException : Exception {
    public ServiceResponseException(ServiceError errorCode, string message) : base(message) {
      this.ErrorCode = errorCode;
    }
    public ServiceError ErrorCode { get; }
  }

  public class ExchangeCredentials {
    /// <summary>
    /// The credential is dropped: the result holds nothing, and nothing here authenticates.
    /// </summary>
    public static implicit operator ExchangeCredentials(NetworkCredential credentials) {
      return new ExchangeCredentials();
    }
  }

  public class OAuthCredentials : ExchangeCredentials {
    public OAuthCredentials(string token) {
    }
  }

  public class ImpersonatedUserId {
    public ImpersonatedUserId(ConnectingIdType idType, string id) {
      this.IdType = idType;
      this.Id = id;
    }
    public ConnectingIdType IdType { get; }
    public string Id { get; }
  }

  public abstract class AlternateIdBase {
  }

  public class AlternateId : AlternateIdBase {
    public IdFormat Format { get; set; }
    public string Mailbox { get; set; }
    public string UniqueId { get; set; }
  }

  public class ExchangeService {
    public ExchangeService() {
    }
    public ExchangeService(ExchangeVersion requestedServerVersion) {
    }
    /// <summary>
    /// Url, Credentials, ImpersonatedUserId and HttpHeaders are kept but never read; every call
    /// goes to the in-process store.
    /// </summary>
    public Uri Url { get; set; }
    public ExchangeCredentials Credentials { get; set; }
    public ImpersonatedUserId ImpersonatedUserId { get; set; }
    public IDictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();

    public FindItemsResults<Item> FindItems(FolderId parentFolderId, SearchFilter searchFilter, ItemView view) {
      return Store.FindItems(parentFolderId, searchFilter, view);
    }

    // An EwsId is the id's bytes in base64, a HexEntryId the same bytes as hex digits.
    public AlternateIdBase ConvertId(AlternateIdBase id, IdFormat destinationFormat) {
      AlternateId source = (AlternateId)id;
      try {
        byte[] bytes = source.Format == IdFormat.HexEntryId ? Convert.FromHexString(source.UniqueId) : Convert.FromBase64String(source.UniqueId);
        string converted = destinationFormat == IdFormat.HexEntryId ? Convert.ToHexString(bytes) : Convert.ToBase64String(bytes);
        return new AlternateId { Format = destinationFormat, Mailbox = source.Mailbox, UniqueId = converted };
      } catch (Exception e) when (e is FormatException || e is ArgumentException) {
        throw new ServiceResponseException(ServiceError.ErrorInvalidIdMalformed, "Id is malformed.");
      }
    }
  }
}
