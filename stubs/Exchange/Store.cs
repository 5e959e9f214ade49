// Part of the stand-in for the EWS managed API: the Exchange server it talks to, as an in-memory store
// shared by every ExchangeService of the process. Ids are 16 random bytes in base64; an occurrence's id
// is its series' bytes followed by the ticks of its original start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Microsoft.Exchange.WebServices.Data {
  internal static class Store {
    private static readonly object Lock = new object();
    private static readonly Dictionary<string, Dictionary<WellKnownFolderName, Folder>> Mailboxes = new Dictionary<string, Dictionary<WellKnownFolderName, Folder>>(StringComparer.OrdinalIgnoreCase);
    private static readonly List<Folder> Folders = new List<Folder>();
    // Singles and series in the order they were saved; Items holds them and the changed occurrences by id.
    private static readonly List<Appointment> Appointments = new List<Appointment>();
    private static readonly Dictionary<string, Appointment> Items = new Dictionary<string, Appointment>();
    private static readonly HashSet<string> DeletedOccurrences = new HashSet<string>();

    #region Folders
    internal static Folder ReadFolder(FolderId id) {
      lock (Lock) {
        // A well-known folder is found only through the mailbox named in its FolderId, and the
        // service's ImpersonatedUserId is never consulted, so a null mailbox fails with
        // ErrorNonExistentMailbox where EWS would use the connecting or impersonated user's
        // mailbox.
        Folder stored = id.FolderName == null ? Folders.FirstOrDefault(f => f.Id.UniqueId == id.UniqueId) : Mailbox(id.Mailbox)[id.FolderName.Value];
        if (stored == null) {
          throw new ServiceResponseException(ServiceError.ErrorFolderNotFound, "The specified folder could not be found in the store.");
        }
        Folder copy = stored.Copy();
        copy.ChildFolderCount = Folders.Count(f => f.ParentId == stored.Id.UniqueId);
        return copy;
      }
    }

    internal static FindFoldersResults FindFolders(string parentId, int pageSize) {
      lock (Lock) {
        FindFoldersResults results = new FindFoldersResults();
        // Only the first pageSize children are returned; FolderView has no Offset here and the
        // results carry no MoreAvailable, so children past the first page cannot be reached,
        // whereas EWS pages through them by offset.
        foreach (Folder child in Folders.Where(f => f.ParentId == parentId).Take(pageSize).ToList()) {
          results.Folders.Add(ReadFolder(child.Id));
        }
        return results;
      }
    }

    // A mailbox is made on first use, for any address with an '@'.
    private static Dictionary<WellKnownFolderName, Folder> Mailbox(string address) {
      if (address == null || !address.Contains('@')) {
        throw new ServiceResponseException(ServiceError.ErrorNonExistentMailbox, "The SMTP address has no mailbox associated with it.");
      }
      Dictionary<WellKnownFolderName, Folder> mailbox;
      if (!Mailboxes.TryGetValue(address, out mailbox)) {
        mailbox = new Dictionary<WellKnownFolderName, Folder>();
        Folder root = NewFolder(address, null, "Top of Information Store", "IPF.Note");
        mailbox[WellKnownFolderName.Root] = root;
        mailbox[WellKnownFolderName.Calendar] = NewFolder(address, root, "Calendar", "IPF.Appointment");
        NewFolder(address, mailbox[WellKnownFolderName.Calendar], "Birthdays", "IPF.Appointment");
        mailbox[WellKnownFolderName.Inbox] = NewFolder(address, root, "Inbox", "IPF.Note");
        mailbox[WellKnownFolderName.DeletedItems] = NewFolder(address, root, "Deleted Items", "IPF.Note");
        Mailboxes[address] = mailbox;
      }
      return mailbox;
    }

    private static Folder NewFolder(string address, Folder parent, string displayName, string folderClass) {
      Folder folder = new Folder { Id = new FolderId(NewId()), DisplayName = displayName, FolderClass = folderClass, MailboxAddress = address, ParentId = parent?.Id.UniqueId };
      Folders.Add(folder);
      return folder;
    }
    #endregion

    #region Items
    internal static FindItemsResults<Item> FindItems(FolderId folderId, SearchFilter filter, ItemView view) {
      lock (Lock) {
        string parentId = ReadFolder(folderId).Id.UniqueId;
        List<Appointment> found = Appointments.Where(a => a.ParentFolderId.UniqueId == parentId && filter.Matches(a)).ToList();
        FindItemsResults<Item> results = new FindItemsResults<Item>();
        foreach (Appointment a in found.Skip(view.Offset).Take(view.PageSize)) {
          results.Items.Add(Read(a.Id.UniqueId));
        }
        results.MoreAvailable = view.Offset + results.Items.Count < found.Count;
        return results;
      }
    }

    // A stored item, or an occurrence worked out from its series.
    internal static Appointment Read(string id) {
      lock (Lock) {
        Appointment stored;
        if (Items.TryGetValue(id, out stored)) {
          Appointment copy = (Appointment)stored.Copy();
          if (copy.AppointmentType == AppointmentType.RecurringMaster) {
            AddExceptions(copy);
          }
          return copy;
        }
        string masterId;
        DateTime originalStart;
        if (SplitOccurrenceId(id, out masterId, out originalStart) && Items.TryGetValue(masterId, out stored) && !DeletedOccurrences.Contains(id)) {
          Appointment occurrence = (Appointment)stored.Copy();
          occurrence.Id = new ItemId(id);
          occurrence.AppointmentType = AppointmentType.Occurrence;
          occurrence.Recurrence = null;
          occurrence.OriginalStart = originalStart;
          occurrence.Start = originalStart;
          occurrence.End = originalStart + (stored.End - stored.Start);
          return occurrence;
        }
        throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");
      }
    }

    internal static Appointment ReadOccurrence(string masterId, int index) {
      lock (Lock) {
        Appointment master = Read(masterId);
        DateTime originalStart = index < 1 || master.Recurrence == null ? default(DateTime) : master.Recurrence.Occurrences(master.Start.TimeOfDay).ElementAtOrDefault(index - 1);
        if (originalStart == default(DateTime)) {
          throw new ServiceResponseException(ServiceError.ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange, "Occurrence index is out of recurrence range.");
        }
        string id = OccurrenceId(masterId, originalStart);
        if (DeletedOccurrences.Contains(id)) {
          throw new ServiceResponseException(ServiceError.ErrorCalendarOccurrenceIsDeletedFromRecurrence, "Occurrence with this index was previously deleted from the recurrence.");
        }
        return Read(id);
      }
    }

    internal static void Save(Appointment appointment, FolderId folderId) {
      lock (Lock) {
        Folder folder = ReadFolder(folderId);
        Appointment stored = (Appointment)appointment.Copy();
        stored.Id = new ItemId(NewId());
        stored.ParentFolderId = new FolderId(folder.Id.UniqueId);
        stored.Organizer = new EmailAddress { Address = folder.MailboxAddress };
        stored.DateTimeCreated = stored.LastModifiedTime = DateTime.Now;
        stored.AppointmentType = stored.Recurrence != null ? AppointmentType.RecurringMaster : AppointmentType.Single;
        Items[stored.Id.UniqueId] = stored;
        Appointments.Add(stored);
        CopyFields(Read(stored.Id.UniqueId), appointment);
      }
    }

    // Writes the item back; an occurrence becomes an exception of its series.
    internal static void Update(Appointment appointment) {
      lock (Lock) {
        string id = appointment.Id.UniqueId;
        Appointment stored;
        if (!Items.TryGetValue(id, out stored)) {
          stored = Read(id);
          Items[id] = stored;
        }
        Appointment changed = (Appointment)appointment.Copy();
        changed.Organizer = stored.Organizer;
        changed.ParentFolderId = stored.ParentFolderId;
        changed.DateTimeCreated = stored.DateTimeCreated;
        changed.OriginalStart = stored.OriginalStart;
        changed.LastModifiedTime = DateTime.Now;
        if (stored.AppointmentType == AppointmentType.Occurrence || stored.AppointmentType == AppointmentType.Exception) {
          changed.AppointmentType = AppointmentType.Exception;
        } else {
          changed.AppointmentType = changed.Recurrence != null ? AppointmentType.RecurringMaster : AppointmentType.Single;
        }
        CopyFields(changed, stored);
        CopyFields(Read(id), appointment);
      }
    }

    // A single or a series moves to Deleted Items; an occurrence or exception leaves its series.
    internal static void Delete(string id) {
      lock (Lock) {
        Appointment stored = Read(id);
        if (stored.AppointmentType == AppointmentType.Occurrence || stored.AppointmentType == AppointmentType.Exception) {
          Items.Remove(id);
          DeletedOccurrences.Add(id);
        } else {
          Items[id].ParentFolderId = new FolderId(Mailbox(stored.Organizer.Address)[WellKnownFolderName.DeletedItems].Id.UniqueId);
        }
      }
    }

    private static void AddExceptions(Appointment master) {
      string masterId;
      DateTime originalStart;
      OccurrenceInfoCollection modified = new OccurrenceInfoCollection();
      foreach (Appointment exception in Items.Values.Where(a => a.AppointmentType == AppointmentType.Exception && SplitOccurrenceId(a.Id.UniqueId, out masterId, out originalStart) && masterId == master.Id.UniqueId).OrderBy(a => a.OriginalStart)) {
        modified.Add(new OccurrenceInfo { ItemId = exception.Id, OriginalStart = exception.OriginalStart });
      }
      DeletedOccurrenceInfoCollection deleted = new DeletedOccurrenceInfoCollection();
      foreach (string id in DeletedOccurrences) {
        if (SplitOccurrenceId(id, out masterId, out originalStart) && masterId == master.Id.UniqueId) {
          deleted.Add(new DeletedOccurrenceInfo { OriginalStart = originalStart });
        }
      }
      deleted.Sort((a, b) => a.OriginalStart.CompareTo(b.OriginalStart));
      master.ModifiedOccurrences = modified.Count > 0 ? modified : null;
      master.DeletedOccurrences = deleted.Count > 0 ? deleted : null;
    }
    #endregion

    #region Ids
    private static string NewId() {
      return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    }

    private static string OccurrenceId(string masterId, DateTime originalStart) {
      return Convert.ToBase64String(Convert.FromBase64String(masterId).Concat(BitConverter.GetBytes(originalStart.Ticks)).ToArray());
    }

    private static bool SplitOccurrenceId(string id, out string masterId, out DateTime originalStart) {
      masterId = null;
      originalStart = default(DateTime);
      byte[] bytes = new byte[24];
      int length;
      if (!Convert.TryFromBase64String(id, bytes, out length) || length != 24) {
        return false;
      }
      masterId = Convert.ToBase64String(bytes, 0, 16);
      originalStart = new DateTime(BitConverter.ToInt64(bytes, 16));
      return true;
    }
    #endregion

    // Copies every field of one object onto another of the same type.
    internal static void CopyFields(object from, object to) {
      for (Type type = from.GetType(); type != typeof(object); type = type.BaseType) {
        foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
          field.SetValue(to, field.GetValue(from));
        }
      }
    }
  }
}
