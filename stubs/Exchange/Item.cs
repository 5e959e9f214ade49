// Part of the stand-in for the EWS managed API: items and appointments; Store.cs keeps them.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Microsoft.Exchange.WebServices.Data {
  public class ItemId {
    public ItemId(string uniqueId) {
      this.UniqueId = uniqueId;
    }
    public string UniqueId { get; }
    public override string ToString() {
      return this.UniqueId;
    }
  }

  public class EmailAddress {
    public string Address { get; set; }
  }

  public class StringList : List<string> {
    public override string ToString() {
      return String.Join(",", this);
    }
  }

  public class MessageBody {
    public MessageBody(BodyType bodyType, string text) {
      this.BodyType = bodyType;
      this.Text = text;
    }
    public BodyType BodyType { get; set; }
    public string Text { get; set; }
    public static implicit operator MessageBody(string textBody) {
      return new MessageBody(BodyType.HTML, textBody);
    }
    public static implicit operator string(MessageBody messageBody) {
      return messageBody.Text;
    }
    public override string ToString() {
      return this.Text ?? "";
    }
  }

  public class OccurrenceInfo {
    public ItemId ItemId { get; internal set; }
    public DateTime OriginalStart { get; internal set; }
  }

  public class OccurrenceInfoCollection : List<OccurrenceInfo> {
  }

  public class DeletedOccurrenceInfo {
    public DateTime OriginalStart { get; internal set; }
  }

  public class DeletedOccurrenceInfoCollection : List<DeletedOccurrenceInfo> {
  }

  public class Item {
    internal Dictionary<string, object> ExtendedProperties = new Dictionary<string, object>();

    public ItemId Id { get; internal set; }
    public FolderId ParentFolderId { get; internal set; }
    public string Subject { get; set; }
    public string ItemClass { get; set; }
    public MessageBody Body { get; set; } = new MessageBody(BodyType.HTML, "");
    public StringList Categories { get; internal set; } = new StringList();
    public Importance Importance { get; set; } = Importance.Normal;
    public Sensitivity Sensitivity { get; set; }
    public int ReminderMinutesBeforeStart { get; set; } = 15;
    public bool IsReminderSet { get; set; }
    public DateTime DateTimeCreated { get; internal set; }
    public DateTime LastModifiedTime { get; internal set; }

    // Rereads the stored item; asked for as text, an HTML body comes back with <br /> as CRLF and no other tags.
    public void Load(PropertySet propertySet) {
      Store.CopyFields(Store.Read(this.Id.UniqueId), this);
      if (propertySet.RequestedBodyType == BodyType.Text && this.Body.BodyType == BodyType.HTML) {
        string text = Regex.Replace(this.Body.ToString(), "<br\\s*/?>", "\r\n", RegexOptions.IgnoreCase);
        this.Body = new MessageBody(BodyType.Text, Regex.Replace(text, "<[^>]*>", ""));
      }
    }

    public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value) {
      this.ExtendedProperties[extendedPropertyDefinition.Key] = value;
    }

    public bool RemoveExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition) {
      return this.ExtendedProperties.Remove(extendedPropertyDefinition.Key);
    }

    public bool TryGetProperty<T>(ExtendedPropertyDefinition propertyDefinition, out T value) {
      object stored;
      bool found = this.ExtendedProperties.TryGetValue(propertyDefinition.Key, out stored);
      value = found ? (T)stored : default(T);
      return found;
    }

    // A copy that shares no changeable part with this item.
    internal virtual Item Copy() {
      Item copy = (Item)this.MemberwiseClone();
      copy.ExtendedProperties = new Dictionary<string, object>(this.ExtendedProperties);
      copy.Categories = new StringList();
      copy.Categories.AddRange(this.Categories);
      copy.Body = this.Body == null ? null : new MessageBody(this.Body.BodyType, this.Body.Text);
      return copy;
    }
  }

  public class Appointment : Item {
    /// <summary>
    /// The service is neither kept nor checked; in EWS the new appointment is tied to it and its
    /// later requests go through it.
    /// </summary>
    public Appointment(ExchangeService service) {
    }

    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public string Location { get; set; }
    public bool IsAllDayEvent { get; set; }
    public EmailAddress Organizer { get; internal set; }
    public TimeZoneInfo StartTimeZone { get; set; }
    public AppointmentType AppointmentType { get; internal set; }
    public Recurrence Recurrence { get; set; }
    public OccurrenceInfoCollection ModifiedOccurrences { get; internal set; }
    public DeletedOccurrenceInfoCollection DeletedOccurrences { get; internal set; }
    public DateTime OriginalStart { get; internal set; }

    public static Appointment Bind(ExchangeService service, ItemId id) {
      return Store.Read(id.UniqueId);
    }

    public static Appointment BindToOccurrence(ExchangeService service, ItemId recurringMasterId, int occurrenceIndex) {
      return Store.ReadOccurrence(recurringMasterId.UniqueId, occurrenceIndex);
    }

    /// <summary>
    /// Saving an appointment that already has an id stores another copy under a new id, whereas EWS
    /// throws InvalidOperationException for an item that is not new.
    /// </summary>
    public void Save(FolderId parentFolderId, SendInvitationsMode sendInvitationsMode) {
      Store.Save(this, parentFolderId);
    }

    /// <summary>
    /// Both mode arguments here, and those of Save and Delete, are ignored; with the one value each
    /// enum offers, the store's outcome matches what that value asks of EWS.
    /// </summary>
    public void Update(ConflictResolutionMode conflictResolutionMode, SendInvitationsOrCancellationsMode sendInvitationsOrCancellationsMode) {
      Store.Update(this);
    }

    public void Delete(DeleteMode deleteMode, SendCancellationsMode sendCancellationsMode) {
      Store.Delete(this.Id.UniqueId);
    }

    internal override Item Copy() {
      Appointment copy = (Appointment)base.Copy();
      copy.Recurrence = this.Recurrence?.Copy();
      return copy;
    }
  }
}
