// Part of the stand-in for the EWS managed API: folders and their ids; Store.cs keeps them.
using System;

namespace Microsoft.Exchange.WebServices.Data {
  public class FolderId {
    public FolderId(string uniqueId) {
      this.UniqueId = uniqueId;
    }
    public FolderId(WellKnownFolderName folderName, string mailbox) {
      this.FolderName = folderName;
      this.Mailbox = mailbox;
    }
    public string UniqueId { get; }
    public WellKnownFolderName? FolderName { get; }
    public string Mailbox { get; }
    public static implicit operator FolderId(string uniqueId) {
      return new FolderId(uniqueId);
    }
    public override string ToString() {
      return this.UniqueId ?? this.FolderName.ToString();
    }
  }

  public class Folder {
    internal string MailboxAddress;
    internal string ParentId;

    public FolderId Id { get; internal set; }
    public string DisplayName { get; internal set; }
    public string FolderClass { get; internal set; }
    public int ChildFolderCount { get; internal set; }

    /// <summary>
    /// The service argument is ignored and the folder comes from the in-process store, where EWS
    /// sends the bind request through that service.
    /// </summary>
    public static Folder Bind(ExchangeService service, FolderId id) {
      return Store.ReadFolder(id);
    }

    public void Load() {
      Store.CopyFields(Store.ReadFolder(this.Id), this);
    }

    public FindFoldersResults FindFolders(FolderView view) {
      return Store.FindFolders(this.Id.UniqueId, view.PageSize);
    }

    internal Folder Copy() {
      return (Folder)this.MemberwiseClone();
    }
  }
}
