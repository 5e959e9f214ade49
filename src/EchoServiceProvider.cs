/*
 * Runs a line-based TCP command service that lets a remote client read, write and delete calendar
 * appointments in Exchange through the EWS managed API. Each request line is decoded from code
 * page 1252 and ended by CRLF. It goes through OnReceiveData to Auswerten, which splits it with
 * __Global.DecodiereBefehl and routes it by its command word to a handler; several handlers then
 * read further lines of their own before they answer. Replies go back through writeln as tagged
 * lines such as NEWAPP:, DATA_...:, DONE:, OK: or ERROR:. All handlers share one ExchangeService
 * in EService and the akt... settings, so a login command (user/password or app mode) has to run
 * before any folder or item command on the connection.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Net;
using System.Text;
using static Microsoft.Exchange.WebServices.Data.Recurrence;

namespace CALEXCDOTNETSERVICE4 {
  /// <summary>
  /// Per-connection handler plugged into TcpLib. The accept, receive and drop overrides receive the
  /// ConnectionState, and each reply is written back to that same state. Clone produces a fresh
  /// instance that inherits this one's login session and log settings.
  /// </summary>
  public class EchoServiceProvider : TcpLib.TcpServiceProvider {
    #region Variablen
    /// <summary>
    /// Holds text received from the socket that has not yet been handed out as a line; readln
    /// appends to it and cuts complete lines off its front. It must be non-null before the first
    /// readln, which is why OnAcceptConnection sets it to an empty string.
    /// </summary>
    string _receivedStr;
    /// <summary>
    /// The Exchange session used by every EWS call here. The login handlers replace it, and
    /// handlers such as the V42 ones change its ImpersonatedUserId and headers in place, so those
    /// changes carry over to the commands that follow on the connection.
    /// </summary>
    public ExchangeService EService;
    /// <summary>
    /// The akt... login fields keep the settings of the last login. The login handlers compare each
    /// incoming value with them and rebuild EService only when one differs or no session exists.
    /// </summary>
    public string aktlogin;
    public string aktpassw;
    public string aktUrl;
    public string aktdomain;
    public string aktAppID;
    public string aktTenanID;
    /// <summary>
    /// Mailbox address used for impersonation in app mode. AddHeaderInfos and FindFoldersforUser
    /// test it against the empty string to decide whether to touch the anchor header and the
    /// impersonation.
    /// </summary>
    public string aktImpersonatedUserId;
    public string aktClientsecret;
    /// <summary>
    /// Expiry of the app-mode access token. Its default value lies in the past, so the first
    /// app-mode login always fetches a token, and a later one fetches a new token once this time
    /// has passed.
    /// </summary>
    public DateTimeOffset aktTokenAblauf;
    /// <summary>
    /// Rotation limits for the log file, filled by SetLogFileInfos: the number of files kept, and
    /// the size in whole megabytes above which CheckLogFileSizes rotates.
    /// </summary>
    public int aktLogFileCount;
    public int aktLogFileSizeinMB;
    /// <summary>
    /// Directory prefix for the log files. Paths are built by plain string concatenation, so the
    /// value needs its trailing path separator; while it is null the file name alone is used, which
    /// resolves against the current directory.
    /// </summary>
    public string aktLogFileDirectory;
    /// <summary>
    /// Number of calendar folders reported by the current FindFoldersforUser call. FindeFolders
    /// increments it, and a value of zero triggers the second, impersonated search.
    /// </summary>
    public int anzahlgefOrdner;
    #endregion

    #region TCPBASEFUNCTIONS
    /// <summary>
    /// Copies the login and log settings and shares the same ExchangeService object, so the clone
    /// talks to Exchange with this instance's session. _receivedStr, aktTokenAblauf and
    /// anzahlgefOrdner stay at their defaults; because the token expiry is the default, the clone's
    /// next app-mode login fetches a new token even when the settings match.
    /// </summary>
    public override object Clone() {
      EchoServiceProvider obj = new EchoServiceProvider();
      obj.EService = this.EService;
      obj.aktlogin = this.aktlogin;
      obj.aktpassw = this.aktpassw;
      obj.aktUrl = this.aktUrl;
      obj.aktdomain = this.aktdomain;
      obj.aktAppID = this.aktAppID;
      obj.aktTenanID = this.aktTenanID;
      obj.aktClientsecret = this.aktClientsecret;
      obj.aktImpersonatedUserId = this.aktImpersonatedUserId;
      obj.aktLogFileCount = this.aktLogFileCount;
      obj.aktLogFileSizeinMB = this.aktLogFileSizeinMB;
      obj.aktLogFileDirectory = this.aktLogFileDirectory;
      return obj;
    }

    /// <summary>
    /// Clears the line buffer so a new connection never sees leftover text from an earlier one, and
    /// so readln can call IndexOf on it.
    /// </summary>
    public override void OnAcceptConnection(TcpLib.ConnectionState state) {
      _receivedStr = "";
    }
    /// <summary>
    /// Handles one receive event by reading lines until the buffer holds no further complete line.
    /// Example: if "A:1\r\nB:2\r\n" arrives at once, the first pass handles A:1; because B:2 and
    /// its CRLF are still buffered, the loop handles B:2 in a second pass before returning.
    /// </summary>
    public override void OnReceiveData(TcpLib.ConnectionState state) {
      do {
        string befehlsstr = readln(state);
        Auswerten(state, befehlsstr);
      } while (_receivedStr.IndexOf("\r\n") >= 0);
    }
    public override void OnDropConnection(TcpLib.ConnectionState state) {

    }
    #endregion

    /// <summary>
    /// Dispatches one request line. The command word and the rest come from
    /// __Global.DecodiereBefehl. Every test is a separate if, not an else-if chain, and each
    /// compares the exact word including its trailing colon. Positional arguments are taken with
    /// __Global.ItemListe using indexes from 1, and their order differs by command: GIVEDATA:
    /// carries from-date, to-date, folder id, while GIVENEWDATA: puts the since-date third and the
    /// folder id fourth.
    /// </summary>
    public void Auswerten(TcpLib.ConnectionState state, string empfangsstr) {
      this.Logdateischreiben("-------------------------------------------------IN: "+empfangsstr);
      string befehl, info;
      __Global.DecodiereBefehl(empfangsstr, out befehl, out info);
      //
      // EXch
      //
      if (befehl == "EXCHLOGINDATASTART:") {
        // Reads the credential lines that follow, up to EXCHLOGINDATAEND:, and answers with one
        // line.
        LoginToExchangeServerUserPWMode(state);
      }
      if (befehl == "EXCHLOGINASAPPSTART:") {
        // The app-mode login is asynchronous. Wait blocks this receive handler until the token
        // request and the reply line are done, so the next command is not handled against a
        // half-built session. Any exception surfacing from the task is caught here, which keeps
        // the dispatcher running.
        try {
          LoginToExchangeServerAppMode(state).Wait();
        } catch (Exception e) {
        }
      }
      //
      // A S S   S e r v i c e
      //
      if (empfangsstr == "exit") {
        state.EndConnection();
      }
      if (empfangsstr == "hallo") {
        this.writeln(state, "hallo zurück");
      }
      // The info part is the mailbox address whose folder tree is searched.
      if (befehl == "EXC_GIVEFOLDER:") {
        FindFoldersforUser(state, info);
      }
      if (befehl == "EXC_GIVESTDFOLDER:") {
        FindStandardKalenderFolderforUser(state, info);
      }
      // htype selects the filter. ALL uses only the start-date window, NEW and CHA add a creation
      // or modification cutoff, and TS returns only recurring masters.
      if (befehl == "GIVEDATA:") {
        HolealleTermineinFolder(state, "ALL", __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), "");
      }
      if (befehl == "GIVENEWDATA:") {
        HolealleTermineinFolder(state, "NEW", __Global.ItemListe(info, 4), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 3));
      }
      if (befehl == "GIVECHADATA:") {
        HolealleTermineinFolder(state, "CHA", __Global.ItemListe(info, 4), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 3));
      }
      if (befehl == "GIVETSDATA:") {
        HolealleTermineinFolder(state, "TS", __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), "");
      }

      // The V42 variants take the mailbox address as the last item and impersonate it before
      // binding the folder.
      if (befehl == "GIVEV42DATA:") {
        HolealleTermineinFolderV42(state, "ALL", __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), "", __Global.ItemListe(info, 4));
      }
      if (befehl == "GIVEV42NEWDATA:") {
        HolealleTermineinFolderV42(state, "NEW", __Global.ItemListe(info, 4), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 3), __Global.ItemListe(info, 5));
      }
      if (befehl == "GIVEV42CHADATA:") {
        HolealleTermineinFolderV42(state, "CHA", __Global.ItemListe(info, 4), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 3), __Global.ItemListe(info, 5));
      }
      if (befehl == "GIVEV42TSDATA:") {
        HolealleTermineinFolderV42(state, "TS", __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), "", __Global.ItemListe(info, 4));
      }
      // SAVE, LOAD and LOADOCCURENCE commands carry the item id in info and then read follow-up
      // lines themselves, so they consume more of the stream before this method returns.
      if (befehl == "SAVEAPPSTART:") {
        SpeichereApp(state, info);
      }
      if (befehl == "LOADAPPSTART:") {
        LadeApp(state, info);
      }
      if (befehl == "LOADAPPV42START:") {
        LadeAppV42(state, info);
      }
      if (befehl == "LOADOCCURENCESTART:") {
        LadeOccurrence(state, info);
      }
      if (befehl == "DELETEAPP:") {
        LoescheApp(state, info);
      }
      // TRANSLATEID: takes its mailbox and id from the next two lines, not from info.
      if (befehl == "TRANSLATEID:") {
        TranslateID(state);
      }
      if (befehl == "GIVEIDDATA:") {
        HolealleTerminIDSinFolder(state, __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2));
      }
      if (befehl == "GIVEIDV42DATA:") {
        HolealleTerminIDSinFolderV42(state, __Global.ItemListe(info, 3), __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 4));
      }
      // Items are passed as size, count, directory, matching the parameter order of
      // SetLogFileInfos.
      if (befehl == "SETLOGFILEINFOS:") {
        SetLogFileInfos(state, __Global.ItemListe(info, 1), __Global.ItemListe(info, 2), __Global.ItemListe(info, 3));
      }

    }
    // 
    // EExchange
    //
    #region EEXCHANGE
    public void FindeFolders(TcpLib.ConnectionState state, Folder hstartfolder) {
      // Walks the folder tree depth-first from hstartfolder. Each child is logged; it is written
      // as "id<TAB>display name" and counted in anzahlgefOrdner only when its folder class is
      // IPF.Appointment. A child is descended into when it has children of its own, whatever its
      // class, so calendars inside non-calendar folders are found too. Only the first 500 direct
      // children per level are requested.
      try {
        hstartfolder.Load();
        FindFoldersResults findResults = hstartfolder.FindFolders(new FolderView(500));
        if (findResults != null) {
          foreach (Folder folder in findResults) {
            if (folder.FolderClass == "IPF.Appointment") {
              this.writeln(state, folder.Id.ToString() + "\t" + folder.DisplayName);
              anzahlgefOrdner++;
            }
            this.Logdateischreiben("FOLDER: " + hstartfolder.DisplayName + " : " + folder.DisplayName + "   " + folder.FolderClass + " Childcount " + folder.ChildFolderCount.ToString()+" ::: "+folder.Id.ToString());
            if (folder.ChildFolderCount>0) {
              this.FindeFolders(state, folder);
            }
          }
        }
      } catch (Exception e) {
        // A failure at any level writes one ERROR line in the same two-field, tab-separated shape
        // as a folder line. The failing call then returns, and the loop in the caller one level up
        // goes on with the remaining siblings.
        string errormsg = e.Message;
        this.Logdateischreiben(e.Message);
        this.Logdateischreiben(e.HelpLink);
        this.Logdateischreiben(e.StackTrace);
        this.Logdateischreiben(e.ToString());
        this.writeln(state, "ERROR:" + errormsg + "\tERROR:" + errormsg);
      }
    }

    private Ausgabe<string> ausgabe;

    public Ausgabe<string> ausgeben
    {
      get { return ausgabe; }
      set { ausgabe = value; }
    }
    
    /// <summary>
    /// Streams each appointment of one folder whose start lies in the window to the client, one
    /// SendAppointment block each, and ends with DONE: or ERROR:. Dates arrive as yyyyMMdd and
    /// parse to midnight, so the to-date includes appointments starting exactly at midnight of that
    /// day but not later on it. If the folder id cannot be bound, the only reply is ERROR:FOLDERID:
    /// plus the bind message.
    /// </summary>
    public void HolealleTermineinFolder(TcpLib.ConnectionState state, string htype, string hfolderIDstr, string hdatumvon, string hdatumbis, string habdatum) {
      Folder hfolder;
      DateTime datumvon, datumbis, abdatum;
      string errormsg;
      FolderId folderid=null;

      try {
        errormsg = "";
        // The string converts implicitly to a FolderId. Binding checks both the id and the
        // session's access before any search is built.
        folderid = hfolderIDstr;
        hfolder = Folder.Bind(EService, folderid);
      } catch (Exception e) {
        errormsg = "FOLDERID:" + e.Message;
        hfolder = null;
      }
      if (hfolder != null) {
        // A date that does not match yyyyMMdd exactly throws FormatException here, after the
        // bind's try has ended.
        datumvon = DateTime.ParseExact(hdatumvon, "yyyyMMdd", null);
        datumbis = DateTime.ParseExact(hdatumbis, "yyyyMMdd", null);
        // For NEW and CHA an empty since-date means now, which leaves only items created or
        // changed from this moment on.
        if (habdatum != "") {
          abdatum = DateTime.ParseExact(habdatum, "yyyyMMdd", null);
        } else {
          abdatum = DateTime.Now;
        }
        hfolder.Load();
        // itemdview
        ItemView view = new ItemView(100);
        view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject);

        // All conditions must hold. FindItems does not expand recurring series, so a series is
        // matched once through its master, by the master's own start.
        SearchFilter.SearchFilterCollection searchFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, datumvon));
        searchFilterCollection.Add(new SearchFilter.IsLessThanOrEqualTo(AppointmentSchema.Start, datumbis));
        if (htype == "NEW") {
          searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeCreated, abdatum));
        }
        if (htype == "CHA") {
          searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.LastModifiedTime, abdatum));
        }
         
        // Restricts the result to items of class IPM.Appointment, leaving out any other class
        // stored in the folder.
        searchFilterCollection.Add(new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Appointment"));

        // set the properties on the appointment object to be retrieved
        PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
        // Full property set for SendAppointment. Every field it writes must be listed here,
        // because reading a property that was not loaded on an item throws. The body is requested
        // as plain text, and Recurrence, ModifiedOccurrences and DeletedOccurrences feed its
        // recurrence output.
        propSet.Add(ItemSchema.Subject);
        propSet.Add(AppointmentSchema.Organizer);
        propSet.Add(AppointmentSchema.Start);
        propSet.Add(AppointmentSchema.End);
        propSet.Add(AppointmentSchema.IsAllDayEvent);
        propSet.Add(AppointmentSchema.Location);
        propSet.Add(ItemSchema.ReminderMinutesBeforeStart);
        propSet.Add(ItemSchema.IsReminderSet);
        propSet.Add(ItemSchema.Categories);
        propSet.Add(ItemSchema.Importance);
        propSet.Add(ItemSchema.Sensitivity);
        propSet.Add(ItemSchema.LastModifiedTime);
        propSet.Add(ItemSchema.Body);
        propSet.Add(ItemSchema.DateTimeCreated);
        propSet.Add(AppointmentSchema.AppointmentType);
        propSet.Add(AppointmentSchema.ModifiedOccurrences);
        propSet.Add(AppointmentSchema.DeletedOccurrences);
        propSet.Add(ItemSchema.ParentFolderId);
        propSet.RequestedBodyType = BodyType.Text;
        propSet.Add(AppointmentSchema.Recurrence);
        // Minimal set used in TS mode to read only the appointment type before deciding whether
        // the full load is needed.
        PropertySet propSet2 = new PropertySet(BasePropertySet.IdOnly);
        propSet2.Add(AppointmentSchema.AppointmentType);


        // add nv props
        ExtendedPropertyDefinition propDef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        // Named string properties in the public-strings set, added so SendAppointment can return
        // them. Their names must match those that SpeichereApp and SendAppointment use.
        ExtendedPropertyDefinition propDefA = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefO = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // add the property to the property set that will be retrieved for each appointment
        propSet.Add(propDef);
        propSet.Add(propDefA);
        propSet.Add(propDefO);

        FindItemsResults<Item> findResults;
        // Paging loop: Offset moves forward by the number of items just returned, and the loop
        // stops when the server reports no more. Example: 230 matches give pages of 100, 100 and
        // 30 at offsets 0, 100 and 200.
        do {
          findResults = EService.FindItems(folderid, searchFilterCollection, view);
          foreach (Item item in findResults.Items) {
            if (item is Appointment) {
              // An error while loading or sending one item is recorded and the loop continues.
              // Only the last message is kept, and it turns the final reply into ERROR: even
              // though the other items were already sent.
              try {
                if (htype == "TS") {
                  // In TS mode only the appointment type is fetched first, so a non-series item
                  // costs one small request and is then skipped.
                  item.Load(propSet2);
                  if ((item as Appointment).AppointmentType == AppointmentType.RecurringMaster) {
                    item.Load(propSet);
                    this.SendAppointment(state, (item as Appointment));
                  }

                } else {
                  item.Load(propSet);
                  this.SendAppointment(state, (item as Appointment));
                }
              } catch (Exception e) {
                errormsg = e.Message;
              }
            }
          }
          view.Offset += findResults.Items.Count;
        } while (findResults.MoreAvailable);
        this.writeln(state, errormsg == "" ? "DONE:" : "ERROR:" + errormsg);
      } else {
        this.writeln(state, "ERROR:" + errormsg);
      }
    }

    /// <summary>
    /// Uses the same search and reply format as HolealleTermineinFolder, but reads the folder in
    /// the mailbox given by hemailadr through impersonation. A failure during the search or paging
    /// is caught, logged and answered with one ERROR: line.
    /// </summary>
    public void HolealleTermineinFolderV42(TcpLib.ConnectionState state, string htype, string hfolderIDstr, string hdatumvon, string hdatumbis, string habdatum, string hemailadr) {
      Folder hfolder;
      DateTime datumvon, datumbis, abdatum;
      string errormsg;
      FolderId folderid=null;

      try {
        errormsg = "";
        folderid = hfolderIDstr;
        // Sets impersonation on the shared EService before the bind. It stays set after this call,
        // so later commands on the connection also act as this mailbox until something changes it.
        EService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, hemailadr);
        hfolder = Folder.Bind(EService, folderid);
      } catch (Exception e) {
        errormsg = "FOLDERID:" + e.Message;
        hfolder = null;
      }
      if (hfolder != null) {
        datumvon = DateTime.ParseExact(hdatumvon, "yyyyMMdd", null);
        datumbis = DateTime.ParseExact(hdatumbis, "yyyyMMdd", null);
        if (habdatum != "") {
          abdatum = DateTime.ParseExact(habdatum, "yyyyMMdd", null);
        } else {
          abdatum = DateTime.Now;
        }
        hfolder.Load();
        // itemdview
        ItemView view = new ItemView(100);
        view.PropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.Subject);

        SearchFilter.SearchFilterCollection searchFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, datumvon));
        searchFilterCollection.Add(new SearchFilter.IsLessThanOrEqualTo(AppointmentSchema.Start, datumbis));
        if (htype == "NEW") {
          searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeCreated, abdatum));
        }
        if (htype == "CHA") {
          searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.LastModifiedTime, abdatum));
        }

         
        searchFilterCollection.Add(new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Appointment"));

        // set the properties on the appointment object to be retrieved
        PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
        propSet.Add(ItemSchema.Subject);
        propSet.Add(AppointmentSchema.Organizer);
        propSet.Add(AppointmentSchema.Start);
        propSet.Add(AppointmentSchema.End);
        propSet.Add(AppointmentSchema.IsAllDayEvent);
        propSet.Add(AppointmentSchema.Location);
        propSet.Add(ItemSchema.ReminderMinutesBeforeStart);
        propSet.Add(ItemSchema.IsReminderSet);
        propSet.Add(ItemSchema.Categories);
        propSet.Add(ItemSchema.Importance);
        propSet.Add(ItemSchema.Sensitivity);
        propSet.Add(ItemSchema.LastModifiedTime);
        propSet.Add(ItemSchema.Body);
        propSet.Add(ItemSchema.DateTimeCreated);
        propSet.Add(AppointmentSchema.AppointmentType);
        propSet.Add(AppointmentSchema.ModifiedOccurrences);
        propSet.Add(AppointmentSchema.DeletedOccurrences);
        propSet.Add(ItemSchema.ParentFolderId);
        propSet.RequestedBodyType = BodyType.Text;
        propSet.Add(AppointmentSchema.Recurrence);
        PropertySet propSet2 = new PropertySet(BasePropertySet.IdOnly);
        propSet2.Add(AppointmentSchema.AppointmentType);


        // add nv props
        ExtendedPropertyDefinition propDef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefA = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefO = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // add the property to the property set that will be retrieved for each appointment
        propSet.Add(propDef);
        propSet.Add(propDefA);
        propSet.Add(propDefO);

        // An error here can come after some appointments were already sent; the client then sees
        // their blocks followed by ERROR:.
        try {
          FindItemsResults<Item> findResults;
          do {
            findResults = EService.FindItems(folderid, searchFilterCollection, view);
            foreach (Item item in findResults.Items) {
              if (item is Appointment) {
                try {
                  if (htype == "TS") {
                    item.Load(propSet2);
                    if ((item as Appointment).AppointmentType == AppointmentType.RecurringMaster) {
                      item.Load(propSet);
                      this.SendAppointment(state, (item as Appointment));
                    }

                  } else {
                    item.Load(propSet);
                    this.SendAppointment(state, (item as Appointment));
                  }
                } catch (Exception e) {
                  errormsg = e.Message;
                }
              }
            }
            view.Offset += findResults.Items.Count;
          } while (findResults.MoreAvailable);
          this.writeln(state, errormsg == "" ? "DONE:" : "ERROR:" + errormsg);
        } catch (Exception e) {
          errormsg = e.Message;
          this.writeln(state, "ERROR:" + errormsg);
          this.Logdateischreiben("ERROR HolealleTermineinFolderV42: " + errormsg);
        }
      } else {
        this.writeln(state, "ERROR:" + errormsg);
      }
    }
    
    /// <summary>
    /// Lists the ids of appointments in a folder of the impersonated mailbox, one DATA_ICALUID:
    /// line each, then DONE:. Besides impersonation it points the X-AnchorMailbox header at the
    /// same mailbox so requests are routed to it. That header value stays set for later calls until
    /// AddHeaderInfos or another call changes it.
    /// </summary>
    public void HolealleTerminIDSinFolderV42(TcpLib.ConnectionState state, string hfolderIDstr, string hdatumvon, string hdatumbis, string hemailadr) {
      Folder hfolder;
      DateTime datumvon, datumbis;
      string errormsg, herrormsg;
      FolderId folderid=null;

      try {
        this.Logdateischreiben("HolealleTerminIDSinFolderV42:" + hfolderIDstr + ":" + hdatumvon + ":" + hdatumbis + ":" + hemailadr);
        folderid = hfolderIDstr;
        herrormsg = "";
        // impersonate
        EService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, hemailadr);
        // The header dictionary rejects a second Add for an existing key, so an existing entry is
        // overwritten through the indexer instead.
        if (EService.HttpHeaders.ContainsKey("X-AnchorMailbox")) {
          EService.HttpHeaders["X-AnchorMailbox"] = hemailadr;
        } else {
          EService.HttpHeaders.Add("X-AnchorMailbox", hemailadr);
        }
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 0 X-AnchorMailbox " + hemailadr);
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 1");
        hfolder = Folder.Bind(EService, folderid);
      } catch (Exception e) {
        hfolder = null;
        herrormsg = "FOLDER: " + e.Message;
        this.Logdateischreiben("ERROR HolealleTerminIDSinFolderV42: FOLDER: " + e.Message);
      }
      this.Logdateischreiben("HolealleTerminIDSinFolderV42: 2");
      if (hfolder != null) {
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 3");
        datumvon = DateTime.ParseExact(hdatumvon, "yyyyMMdd", null);
        datumbis = DateTime.ParseExact(hdatumbis, "yyyyMMdd", null);
        hfolder.Load();
        // itemdview
        ItemView view = new ItemView(100);
        // The id query asks for first-class properties, though only the Id is written for each
        // item.
        view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.Subject);
        SearchFilter.SearchFilterCollection searchFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, datumvon));
        searchFilterCollection.Add(new SearchFilter.IsLessThanOrEqualTo(AppointmentSchema.Start, datumbis));
        // Besides the start window, a fixed creation-date lower bound excludes appointments
        // created before that day.
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeCreated, DateTime.ParseExact("20131106", "yyyyMMdd", null)));
        searchFilterCollection.Add(new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Appointment"));

        // set the properties on the appointment object to be retrieved
        PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
        // add nv props
        ExtendedPropertyDefinition propDef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefA = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefO = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // add the property to the property set that will be retrieved for each appointment
        propSet.Add(propDef);
        propSet.Add(propDefA);
        propSet.Add(propDefO);
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 4");
        int anzahl = 0;
        FindItemsResults<Item> findResults;
        do {
          findResults = EService.FindItems(folderid, searchFilterCollection, view);
          this.Logdateischreiben("HolealleTerminIDSinFolderV42: 5");
          foreach (Item item in findResults.Items) {
            this.Logdateischreiben("HolealleTerminIDSinFolderV42: 6");
            if (item is Appointment) {
              try {
                // The line carries the EWS item id, the same form that LadeApp, SpeichereApp and
                // LoescheApp accept as hICalUid.
                this.writeln(state, "DATA_ICALUID:" + (item as Appointment).Id);
                anzahl ++;
              } catch (Exception e) {
                errormsg = e.Message;
              }
              this.Logdateischreiben("HolealleTerminIDSinFolderV42: 7");
            }
          }
          view.Offset += findResults.Items.Count;
        } while (findResults.MoreAvailable);
        // Once the folder has bound, the reply ends with DONE:, even if some id lines failed to
        // write.
        this.writeln(state, "DONE:");
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 8");
      } else {
        this.writeln(state, "ERROR:" + herrormsg);
        this.Logdateischreiben("HolealleTerminIDSinFolderV42: 9");
      }
    }
    
    /// <summary>
    /// Same id listing as HolealleTerminIDSinFolderV42, but in whichever mailbox and impersonation
    /// EService currently carries; it sets neither impersonation nor headers.
    /// </summary>
    public void HolealleTerminIDSinFolder(TcpLib.ConnectionState state, string hfolderIDstr, string hdatumvon, string hdatumbis) {
      Folder hfolder;
      DateTime datumvon, datumbis;
      string errormsg, herrormsg;
      FolderId folderid=null;

      try {
        this.Logdateischreiben("HolealleTerminIDSinFolder:" + hfolderIDstr + ":" + hdatumvon + ":" + hdatumbis);
        folderid = hfolderIDstr;
        herrormsg = "";
        hfolder = Folder.Bind(EService, folderid);
      } catch (Exception e) {
        hfolder = null;
        herrormsg = "FOLDER: " + e.Message;
      }
      if (hfolder != null) {
        datumvon = DateTime.ParseExact(hdatumvon, "yyyyMMdd", null);
        datumbis = DateTime.ParseExact(hdatumbis, "yyyyMMdd", null);
        hfolder.Load();
        // itemdview
        ItemView view = new ItemView(100);
        view.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.Subject);
        SearchFilter.SearchFilterCollection searchFilterCollection = new SearchFilter.SearchFilterCollection(LogicalOperator.And);
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(AppointmentSchema.Start, datumvon));
        searchFilterCollection.Add(new SearchFilter.IsLessThanOrEqualTo(AppointmentSchema.Start, datumbis));
        searchFilterCollection.Add(new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeCreated, DateTime.ParseExact("20131106", "yyyyMMdd", null)));
        searchFilterCollection.Add(new SearchFilter.IsEqualTo(ItemSchema.ItemClass, "IPM.Appointment"));

        // set the properties on the appointment object to be retrieved
        PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
        // add nv props
        ExtendedPropertyDefinition propDef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefA = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        ExtendedPropertyDefinition propDefO = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // add the property to the property set that will be retrieved for each appointment
        propSet.Add(propDef);
        propSet.Add(propDefA);
        propSet.Add(propDefO);
        int anzahl = 0;
        FindItemsResults<Item> findResults;
        do {
          findResults = EService.FindItems(folderid, searchFilterCollection, view);
          foreach (Item item in findResults.Items) {
            if (item is Appointment) {
              try {
                this.writeln(state, "DATA_ICALUID:" + (item as Appointment).Id);
                anzahl ++;
              } catch (Exception e) {
                errormsg = e.Message;
              }
            }
          }
          view.Offset += findResults.Items.Count;
        } while (findResults.MoreAvailable);
        this.writeln(state, "DONE:");
      } else {
        this.writeln(state, "ERROR:" + herrormsg);
      }
    }
    
    /// <summary>
    /// Returns the next CRLF-terminated line without its CRLF, reading from the socket until a line
    /// is complete. Bytes are decoded with code page 1252, a single-byte encoding, so a chunk
    /// boundary can never split a character. Example: with "GIVEDATA:x\r\nEXC" buffered, the call
    /// returns "GIVEDATA:x" and keeps "EXC" for the next call.
    /// </summary>
    public string readln(TcpLib.ConnectionState state) {
      int pos;

      bool rdy = false;
      byte[] result;
      string str="";

      while (!rdy) {
        str = "";
        result = new byte[8192];
        // Keeps reading while the socket still reports data or no full line is buffered, so a line
        // that arrives split over several reads is joined before it is cut off.
        while (state.AvailableData > 0 || _receivedStr.IndexOf("\r\n") < 0) {
          int n = state.Read(result, 0, result.Length);
          // A read that returns data is appended to the buffer; a read that returns no bytes ends
          // the connection through TcpLib.
          if (n > 0)
            _receivedStr += Encoding.GetEncoding(1252).GetString(result, 0, n);
          else
            // no data to read - close
            state.EndConnection();
        }
        // suchen nach <CR><LF> kennzeichen für eine abgeschlossene Zeile
        if (_receivedStr.IndexOf("\r\n") >= 0) {
          pos = _receivedStr.IndexOf("\r\n");
          str = _receivedStr.Substring(0, pos);
          // Drops the line and its two-character terminator, leaving any following text for the
          // next call.
          _receivedStr = _receivedStr.Substring(pos + 2, _receivedStr.Length - pos - 2);
          rdy = true;
        }
      }
      return str;
    }

    /// <summary>
    /// Sends one reply line terminated by CRLF in code page 1252, the same framing readln expects
    /// on input; characters with no 1252 form cannot pass through unchanged.
    /// </summary>
    public void writeln(TcpLib.ConnectionState state, string hstr) {
      byte[] result = Encoding.GetEncoding(1252).GetBytes(hstr + "\r" + "\n");
      state.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Replies with a single line "id&lt;TAB&gt;display name" for the default calendar of the
    /// mailbox hemail, with no DONE: after it. A bind failure becomes
    /// "ERROR:msg&lt;TAB&gt;ERROR:msg". When no session exists yet the reply is
    /// "ERROR:???&lt;TAB&gt;ERROR:???", so the client still gets one line in the two-field shape.
    /// </summary>
    public void FindStandardKalenderFolderforUser(TcpLib.ConnectionState state, string hemail) {
      Folder folder;
      FolderId fid;
      string errormsg;
      bool hok;

      try {
        hok = false;
        fid = new FolderId(WellKnownFolderName.Calendar, hemail);
        if (fid != null && EService != null) {
          folder = Folder.Bind(EService, fid);
          this.writeln(state, folder.Id.ToString() + "\t" + folder.DisplayName);
          hok = true;
        }
      } catch (Exception e) {
        errormsg = e.Message;
        this.writeln(state, "ERROR:" + errormsg + "\tERROR:" + errormsg);
        hok = true;
      }
      if (!hok) {
        this.writeln(state, "ERROR:???\tERROR:???");
      }
    }

    /// <summary>
    /// Lists calendar folders of mailbox hemail in two attempts. The first walks from the mailbox
    /// root with the current session; it clears impersonation only when aktImpersonatedUserId is
    /// the empty string, so a null value (no app-mode login yet) leaves it untouched. If that finds
    /// no calendar folder, whether because of an error or an empty tree, the walk repeats while
    /// impersonating hemail. The reply is the folder and ERROR lines from both attempts, then
    /// DONE:.
    /// </summary>
    public void FindFoldersforUser(TcpLib.ConnectionState state, string hemail) {
      Folder folderstart;
      FolderId fid;
      string errormsg;
      bool hok;

      // Reset so the fallback decision reflects only this call.
      anzahlgefOrdner = 0;
      try {
        fid = new FolderId(WellKnownFolderName.Root, hemail);
        if (fid != null && EService != null) {
          if (aktImpersonatedUserId=="") {
            EService.ImpersonatedUserId = null;
          }
          // Re-applies the anchor header for aktImpersonatedUserId, which may differ from hemail.
          this.AddHeaderInfos();
          folderstart = Folder.Bind(EService, fid);
          if (folderstart != null) {
            this.FindeFolders(state, folderstart);
          }
        }
      } catch (Exception e) {
        errormsg = e.Message;
        this.Logdateischreiben(e.Message);
        this.Logdateischreiben(e.HelpLink);
        this.Logdateischreiben(e.StackTrace);
        this.Logdateischreiben(e.ToString());
        this.writeln(state, "ERROR:" + errormsg + "\tERROR:" + errormsg);
      }
      // with impersonated
      if (anzahlgefOrdner == 0) {
        fid = new FolderId(WellKnownFolderName.Root, hemail);
        if (fid != null && EService != null) {
          this.Logdateischreiben("!!!!!TRY ImpersonatedUserId !!!!");
          // Impersonation stays set to hemail after this method ends.
          EService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, hemail);
          this.AddHeaderInfos();
          try {
            folderstart = Folder.Bind(EService, fid);
            if (folderstart != null) {
              this.FindeFolders(state, folderstart);
            }
          } catch (Exception e) {
            errormsg = e.Message;
            this.Logdateischreiben(e.Message);
            this.Logdateischreiben(e.HelpLink);
            this.Logdateischreiben(e.StackTrace);
            this.Logdateischreiben(e.ToString());
          }
        }
      }
      this.writeln(state, "DONE:");
    }

    /// <summary>
    /// Sends one appointment by its EWS id. The command line carries the item id, and the next
    /// line, decoded like a command, carries a folder id. The folder bind checks that the folder is
    /// reachable, but the item itself is bound by its id alone. On success the client gets the
    /// SendAppointment block and DONE:; otherwise it gets ERROR: with the failure text.
    /// </summary>
    public void LadeApp(TcpLib.ConnectionState state, string hICalUid) {
      string empfangsstr, befehl;
      string hFolderIdstr = null;
      Folder hfolder;
      Appointment happ;
      bool ok;
      string errormsg = "";

      ok = false;
      try {
        // This second line is read before any bind, so it is consumed even when a later step
        // fails.
        empfangsstr = this.readln(state);
        __Global.DecodiereBefehl(empfangsstr, out befehl, out hFolderIdstr);

        // A failed bind surfaces as an exception, whose message becomes the ERROR: text.
        hfolder = Folder.Bind(EService, hFolderIdstr);
        if (hfolder != null) {
          try {
            happ = Appointment.Bind(EService, new ItemId(hICalUid));
            // ok is set before loading, so a load failure after this point leaves ok true and
            // produces DONE: followed by the message. A failure inside SendAppointment is reported
            // there as ERRAPP: and also ends in DONE:.
            if (happ != null) {
              ok = true;
              PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
              propSet.Add(ItemSchema.Subject);
              propSet.Add(AppointmentSchema.Organizer);
              propSet.Add(AppointmentSchema.Start);
              propSet.Add(AppointmentSchema.End);
              propSet.Add(AppointmentSchema.IsAllDayEvent);
              propSet.Add(AppointmentSchema.Location);
              propSet.Add(ItemSchema.ReminderMinutesBeforeStart);
              propSet.Add(ItemSchema.IsReminderSet);
              propSet.Add(ItemSchema.Categories);
              propSet.Add(ItemSchema.Importance);
              propSet.Add(ItemSchema.Sensitivity);
              propSet.Add(ItemSchema.LastModifiedTime);
              propSet.Add(ItemSchema.Body);
              propSet.Add(ItemSchema.DateTimeCreated);
              propSet.Add(AppointmentSchema.AppointmentType);
              propSet.Add(AppointmentSchema.ModifiedOccurrences);
              propSet.Add(AppointmentSchema.DeletedOccurrences);
              propSet.Add(ItemSchema.ParentFolderId);
              propSet.RequestedBodyType = BodyType.Text;
              propSet.Add(AppointmentSchema.Recurrence);
              // add nv props
              ExtendedPropertyDefinition propDef = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefA = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefO = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
              // add the property to the property set that will be retrieved for the appointment
              propSet.Add(propDef);
              propSet.Add(propDefA);
              propSet.Add(propDefO);
              happ.Load(propSet);
              this.SendAppointment(state, happ);
            } else {
              errormsg = "APP NOT FOUND";
            }
          } catch (Exception e) {
            errormsg = e.Message;
          }
        } else {
          errormsg = "FOLDER NOT FOUND";
        }
      } catch (Exception e) {
        ok = false;
        errormsg = e.Message;
      }
      if (!ok) {
        this.writeln(state, "ERROR:" + errormsg);
      } else {
        this.writeln(state, "DONE:" + errormsg);
      }
    }

    
    
    
    /// <summary>
    /// Variant of LadeApp for impersonated access. The second line's info holds the mailbox address
    /// as item 1 and the folder id as item 2, and impersonation is switched to that address before
    /// binding. Error texts add POS1 (item stage) or POS2 (reading, impersonation or folder stage)
    /// together with the ids involved, to show where the failure happened.
    /// </summary>
    public void LadeAppV42(TcpLib.ConnectionState state, string hICalUid) {
      string empfangsstr, befehl;
      string hFolderIdstr = null;
      Folder hfolder;
      Appointment happ;
      bool ok;
      string errormsg = "";

      ok = false;
      try {
        empfangsstr = this.readln(state);
        __Global.DecodiereBefehl(empfangsstr, out befehl, out hFolderIdstr);
        EService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, __Global.ItemListe(hFolderIdstr, 1));
        string hfolderid = __Global.ItemListe(hFolderIdstr, 2);

        hfolder = Folder.Bind(EService, hfolderid);
        if (hfolder != null) {
          try {
            happ = Appointment.Bind(EService, new ItemId(hICalUid));
            if (happ != null) {
              ok = true;
              PropertySet propSet = new PropertySet(BasePropertySet.IdOnly);
              propSet.Add(ItemSchema.Subject);
              propSet.Add(AppointmentSchema.Organizer);
              propSet.Add(AppointmentSchema.Start);
              propSet.Add(AppointmentSchema.End);
              propSet.Add(AppointmentSchema.IsAllDayEvent);
              propSet.Add(AppointmentSchema.Location);
              propSet.Add(ItemSchema.ReminderMinutesBeforeStart);
              propSet.Add(ItemSchema.IsReminderSet);
              propSet.Add(ItemSchema.Categories);
              propSet.Add(ItemSchema.Importance);
              propSet.Add(ItemSchema.Sensitivity);
              propSet.Add(ItemSchema.LastModifiedTime);
              propSet.Add(ItemSchema.Body);
              propSet.Add(ItemSchema.DateTimeCreated);
              propSet.Add(AppointmentSchema.AppointmentType);
              propSet.Add(AppointmentSchema.ModifiedOccurrences);
              propSet.Add(AppointmentSchema.DeletedOccurrences);
              propSet.Add(ItemSchema.ParentFolderId);
              propSet.RequestedBodyType = BodyType.Text;
              propSet.Add(AppointmentSchema.Recurrence);
              // add nv props
              ExtendedPropertyDefinition propDef = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefA = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefO = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
              // add the property to the property set that will be retrieved for the appointment
              propSet.Add(propDef);
              propSet.Add(propDefA);
              propSet.Add(propDefO);
              happ.Load(propSet);
              this.SendAppointment(state, happ);
            } else {
              errormsg = "APP NOT FOUND";
            }
          } catch (Exception e) {
            errormsg = e.Message+ "POS1 "+__Global.ItemListe(hFolderIdstr, 1) + " " + __Global.ItemListe(hFolderIdstr, 2) + " " + hICalUid;
          }
        } else {
          errormsg = "FOLDER NOT FOUND";
        }
      } catch (Exception e) {
        ok = false;
        errormsg = e.Message+ "POS2 "+__Global.ItemListe(hFolderIdstr, 1) + " " + __Global.ItemListe(hFolderIdstr, 2);
      }
      if (!ok) {
        this.writeln(state, "ERROR:" + errormsg);
      } else {
        this.writeln(state, "DONE:" + errormsg);
      }
    }

    

    /// <summary>
    /// Same dialogue as LadeApp, but the item is loaded with first-class properties plus recurrence
    /// and the extended properties instead of an explicit list.
    /// </summary>
    public void LadeAppAlt(TcpLib.ConnectionState state, string hICalUid) {
      string empfangsstr, befehl, hFolderIdstr;
      Folder hfolder;
      Appointment happ;
      bool ok;
      string errormsg = "";

      ok = false;
      try {
        empfangsstr = this.readln(state);
        __Global.DecodiereBefehl(empfangsstr, out befehl, out hFolderIdstr);

        hfolder = Folder.Bind(EService, hFolderIdstr);
        if (hfolder != null) {
          try {
            happ = Appointment.Bind(EService, new ItemId(hICalUid));
            if (happ != null) {
              ok = true;
              PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
              propSet.RequestedBodyType = BodyType.Text;
              propSet.Add(AppointmentSchema.Recurrence);
              // add nv props
              ExtendedPropertyDefinition propDef = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefA = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefO = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
              // add the property to the property set that will be retrieved for the appointment
              propSet.Add(propDef);
              propSet.Add(propDefA);
              propSet.Add(propDefO);
              happ.Load(propSet);
              this.SendAppointment(state, happ);
            } else {
              errormsg = "APP NOT FOUND";
            }
          } catch (Exception e) {
            errormsg = e.Message;
          }
        } else {
          errormsg = "FOLDER NOT FOUND";
        }
      } catch (Exception e) {
        ok = false;
        errormsg = e.Message;
      }
      if (!ok) {
        this.writeln(state, "ERROR:" + errormsg);
      } else {
        this.writeln(state, "DONE:" + errormsg);
      }
    }

    /// <summary>
    /// Sends the single occurrence of a recurring series that falls on a given day. It reads two
    /// more lines: first the day as dd.MM.yyyy, then a folder id. Occurrences are bound by index
    /// from 1 upward, and the first whose start date equals the day is loaded and sent, followed by
    /// DONE:. If none is found, the reply is ERROR: with the last recorded message, which may be
    /// empty.
    /// </summary>
    public void LadeOccurrence(TcpLib.ConnectionState state, string hICalUid) {
      string empfangsstr, befehl, hFolderIdstr;
      Folder hfolder;
      Appointment happ = null;
      bool ok;
      int itemnr;
      DateTime itemstart;
      DateTime datum;
      string errormsg = null;

      ok = false;
      try {
        empfangsstr = this.readln(state);
        __Global.DecodiereBefehl(empfangsstr, out befehl, out hFolderIdstr);
        datum = DateTime.ParseExact(hFolderIdstr, "dd.MM.yyyy", null);

        empfangsstr = this.readln(state);
        __Global.DecodiereBefehl(empfangsstr, out befehl, out hFolderIdstr);

        hfolder = Folder.Bind(EService, hFolderIdstr);
        if (hfolder != null) {
          try {
            happ = null;
            itemnr = 1;
            Boolean bfound = false;
            Boolean bende;

            // Binding the master first makes a wrong id fail straight into the outer catch before
            // any occurrence is tried.
            Appointment recurrmaster = Appointment.Bind(EService, new ItemId(hICalUid));

            bende = false;
            // try to get nr of occurence and bind
            try {
              // Example: for a daily series that starts three days before the requested day,
              // indexes 1, 2 and 3 miss and 4 matches, after four bind calls. The search stops on
              // a match, after index 1000, or on a service error other than a deleted occurrence.
              while (!bfound && !bende) {
                try {
                  happ = Appointment.BindToOccurrence(EService, new ItemId(hICalUid), itemnr);
                  itemstart = happ.Start;
                  if (itemstart.Date == datum.Date) {
                    bfound = true;
                  }
                } catch (ServiceResponseException Ex) {
                  // A deleted occurrence only means that index is empty, so the scan goes on. Any
                  // other error, such as an index past the end of the series, ends the search.
                  if (Ex.ErrorCode == ServiceError.ErrorCalendarOccurrenceIsDeletedFromRecurrence) {
                    bende = false;
                  } else {
                    bende = true;
                  }
                }
                itemnr++;
                if (itemnr > 1000) {
                  bende = true;
                }
              }
            } catch (Exception e) {
              errormsg = e.Message;
              bfound = false;
              this.Logdateischreiben("LadeOccurrence 1: " + e.Message);
            }
            if (bfound && happ != null) {
              ok = true;
              PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
              propSet.RequestedBodyType = BodyType.Text;
              propSet.Add(AppointmentSchema.Recurrence);
              // add nv props
              ExtendedPropertyDefinition propDef = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefA = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
              ExtendedPropertyDefinition propDefO = new
                  ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
              // add the property to the property set that will be retrieved for the appointment
              propSet.Add(propDef);
              propSet.Add(propDefA);
              propSet.Add(propDefO);
              happ.Load(propSet);
              this.SendAppointment(state, happ);
            }
          } catch (Exception e) {
            errormsg = e.Message;
            this.Logdateischreiben("LadeOccurrence 2: " + e.Message);
          }
        }
      } catch (Exception e) {
        // This catch does not set errormsg, so a failure while reading the two lines, parsing the
        // date or binding the folder gives a bare ERROR: reply.
        ok = false;
        this.Logdateischreiben("LadeOccurrence 3: " + e.Message);
      }
      if (!ok) {
        this.writeln(state, "ERROR:" + errormsg);
      } else {
        this.writeln(state, "DONE:");
      }
    }

    /// <summary>
    /// Creates or updates one appointment from a multi-line dialogue. It first answers "OK: id",
    /// then reads a line whose info is the target folder id, then applies DATA_ lines one by one
    /// until SAVEAPPEND:, which writes the item to Exchange. The item is bound by hICalUid when
    /// that id is non-empty and binds; otherwise a new appointment is built and saved into the
    /// folder. The final reply is ENTRYID: with the item's id, preceded by an ERROR: SAVE DATA line
    /// when the save itself failed.
    /// </summary>
    public void SpeichereApp(TcpLib.ConnectionState state, string hICalUid) {
      string empfangsstr, befehle, hFolderIdstr;
      string befehl = "";
      int ival;
      bool rep = false;
      Folder hfolder;
      Appointment happ = null;
      string errormsg = null;
      string MerkerErrorString = null;
      bool speichern;

      // set variables for recurrence
      int RP_Interval = 0;
      // Recurrence settings arrive as separate DATA_RP_ lines and are held here until DATA_RP_TYPE
      // builds the pattern and DATA_RP_FINIT sets its range.
      string RP_DaysOfTheWeek = null;
      int RP_DayOfMonth = 0;
      DayOfTheWeek RP_DayOfWeek = DayOfTheWeek.Sunday;
      DayOfTheWeekIndex RP_DayOfWeekIndex = DayOfTheWeekIndex.First;
      Month RP_Month = default(Month);
      bool RP_IsEnd = false;
      DateTime RP_EndDate = default(DateTime);
      // -1 means no occurrence count was sent, which makes DATA_RP_FINIT use the end date instead.
      int RP_NumberOfEnds = -1;
      // extendedpropdef for later use
      PropertySet propSet;
      ExtendedPropertyDefinition propDef;
      ExtendedPropertyDefinition propDefA;
      ExtendedPropertyDefinition propDefO;

      try {
        speichern = false;
        MerkerErrorString = "";

        // define prop for bind
        propSet = new PropertySet(BasePropertySet.FirstClassProperties);
        // Property set used to load an existing item, and to reload a new one after its first
        // save, so the comparisons below see current values.
        propSet.RequestedBodyType = BodyType.Text;
        propSet.Add(AppointmentSchema.Recurrence);
        propSet.Add(AppointmentSchema.Location);
        // add nv props
        propDef = new
            ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        propDefA = new
            ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        propDefO = new
            ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // add the property to the property set that will be retrieved for the appointment
        propSet.Add(propDef);
        propSet.Add(propDefA);
        propSet.Add(propDefO);


        // Acknowledges the start before anything is bound, so the client sends the folder line and
        // the data lines even if a later bind fails.
        this.writeln(state, "OK: " + hICalUid);
        this.Logdateischreiben("IN0>: " + hICalUid);

        empfangsstr = this.readln(state);
        this.Logdateischreiben("IN1>: " + empfangsstr);
        // The folder line's command word is ignored; only its info part is used as the folder id.
        __Global.DecodiereBefehl(empfangsstr, out befehl, out befehle);
        hFolderIdstr = befehle;

        this.Logdateischreiben("IN2>: " + befehle);
        try {
          hfolder = Folder.Bind(EService, hFolderIdstr);
        } catch (Exception e) {
          hfolder = null;
          errormsg = e.Message;
        }
        this.Logdateischreiben("IN3>:");
        if (hfolder != null) {
          // try get item
          happ = null;
          // rep is true while happ exists on the server, and it selects Update over Save at
          // SAVEAPPEND:. It is cleared again below when no existing item is bound.
          rep = true;
          this.Logdateischreiben("IN4>:");
          // An empty id means a new item. A bind failure for a given id is only logged and a new
          // item is created instead, so a stale id leads to a fresh appointment with a new id in
          // the ENTRYID: reply.
          if (hICalUid != "") {
            try {
              happ = Appointment.Bind(EService, new ItemId(hICalUid));
            } catch (Exception e) {
              if (happ == null) {
                this.Logdateischreiben("SS0: APP=NIL");
              }
              if (happ != null) {
                this.Logdateischreiben("SS0: APP<>NIL");
              }
              this.Logdateischreiben("SS0: "+hICalUid);
              this.Logdateischreiben("SS0: " + e.Message);
            }
          }
          this.Logdateischreiben("IN5>:");
          if (happ == null) {
            this.Logdateischreiben("IN6>:");
            // create item
            happ = new Appointment(EService);
            rep = false;
            // The explicit item class matches the IPM.Appointment filter that the search methods
            // use.
            happ.ItemClass = "IPM.Appointment";

            this.Logdateischreiben("IN7>:");
          } else {
            // load item
            try {
              this.Logdateischreiben("IN8>:");
              // A failed load is only logged; the item stays bound with whatever properties the
              // bind returned.
              happ.Load(propSet);
              this.Logdateischreiben("IN9>:");
            } catch (Exception e) {
              this.Logdateischreiben("SS1: " + hICalUid);
              this.Logdateischreiben("SS2: " + e.Message);
            }
          }
        } else {
          // With no folder, the loop below still reads every line up to SAVEAPPEND: without
          // applying it, which keeps client and server in step. The final ENTRYID: step then fails
          // on the null item, and the reply is ERROR: with the bind message.
          this.Logdateischreiben("ERROR SS3: NO FOLDER");
        }
        this.Logdateischreiben("IN10>:");

        RP_NumberOfEnds = -1;
        // Each line is handled inside its own try, so a bad value such as an unparsable date is
        // logged and skipped and the loop still runs to SAVEAPPEND:. Lines are applied in client
        // order, and later ones depend on earlier ones. DATA_START should come before DATA_RP_TYPE
        // and DATA_RP_ENDDATE, which read happ.Start. DATA_RP_TYPE should come before
        // DATA_RP_FINIT, which changes the current pattern.
        while (befehl != "SAVEAPPEND:") {
          empfangsstr = this.readln(state);
          this.Logdateischreiben("IN>: " + empfangsstr);
          __Global.DecodiereBefehl(empfangsstr, out befehl, out befehle);
          // The string tests below need an empty string rather than null in the info part.
          if (befehle == null) {
            befehle = "";
          }
          try {
            if (hfolder != null) {
              if (befehl == "SAVEAPPEND:") {
                try {
                  if (rep) {
                    this.Logdateischreiben("SAVE END 1: UPD " + happ.Id);
                  } else {
                    this.Logdateischreiben("SAVE END 1: NEW ");
                  }
                } catch (Exception) {

                }
                // set timezone
                if (happ.StartTimeZone != TimeZoneInfo.Local) {
                  happ.StartTimeZone = TimeZoneInfo.Local;
                }
                // speichern is true only during the write call. If Update or Save throws, the
                // catch below keeps the message in MerkerErrorString and the flag stays set for
                // the final reply.
                speichern = true;
                if (rep) {
                  // AlwaysOverwrite replaces server changes made since the load, and no meeting
                  // updates or invitations are sent.
                  happ.Update(ConflictResolutionMode.AlwaysOverwrite, SendInvitationsOrCancellationsMode.SendToNone);
                } else {
                  // A new item is saved into the folder given on the folder line; the save gives
                  // happ the Id that the ENTRYID: reply reads.
                  happ.Save(hFolderIdstr, SendInvitationsMode.SendToNone);
                }
                speichern = false;
                try {
                  if (rep) {
                    this.Logdateischreiben("SAVE END 2: UPD " + happ.Id);
                  } else {
                    this.Logdateischreiben("SAVE END 2: NEW " + happ.Id);
                  }
                } catch (Exception) {
                }
              }
              if (befehl == "DATA_SUBJECT:") {
                happ.Subject = befehle;
              }
              if (befehl == "DATA_BODY:") {
                // A new item is saved once and reloaded before its body is set. After that it
                // counts as existing, and SAVEAPPEND: updates it instead of saving a second copy.
                if (!rep) {
                  happ.Save(hFolderIdstr, SendInvitationsMode.SendToNone);
                  happ.Load(propSet);
                  rep = true;
                }
                // The body is stored as HTML, and the null characters that stand for line breaks
                // on the wire become <br /> tags.
                happ.Body.BodyType = BodyType.HTML;
                happ.Body = befehle.Replace("\0", "<br />");
              }
              // Continuation chunks, matching the 32768-character DATA_BODY2: split in
              // SendAppointment, are appended to the body text.
              if (befehl == "DATA_BODY2:") {
                happ.Body = happ.Body + befehle.Replace("\0", "<br />");
              }
              if (befehl == "DATA_START:") {
                happ.Start = DateTime.ParseExact(befehle, "dd.MM.yyyy HH:mm", null);
              }
              if (befehl == "DATA_END:") {
                happ.End = DateTime.ParseExact(befehle, "dd.MM.yyyy HH:mm", null);
              }
              if (befehl == "DATA_LOCATION:") {
                // A new item starts from a single space so the length checks below have a value to
                // test.
                if (!rep) {
                  happ.Location = " ";
                }
                // When the stored location is longer than 255 characters and the incoming one has
                // at least 255, only the first 255 are compared. If they match, the stored
                // location is kept unchanged; if they differ, the stored tail is appended to the
                // incoming text. Example: stored 300 characters, incoming 255 that differ, result
                // is the incoming 255 plus stored characters 255 to 299.
                if (happ.Location != null && happ.Location != "" && happ.Location.Length > 255 && befehle.Length >= 255) {
                  if (happ.Location.Substring(0, 255) != befehle.Substring(0, 255)) {
                    happ.Location = befehle + happ.Location.Substring(255, happ.Location.Length - 255);
                  }
                } else {
                  happ.Location = befehle;
                }
              }
              if (befehl == "DATA_REMINDERMINUTES:") {
                // An unparsable value gives 0 minutes.
                int.TryParse(befehle, out ival);
                happ.ReminderMinutesBeforeStart = ival;
              }
              if (befehl == "DATA_REMINDERSET:") {
                // Only the exact text False clears the reminder; any other value, including an
                // empty one, sets it.
                if (befehle == "False") {
                  happ.IsReminderSet = false;
                } else {
                  happ.IsReminderSet = true;
                }
              }
              // Categories are rewritten only when the list's text differs from the incoming line.
              // The line's items are then added from index 1 until __Global.ItemListe returns an
              // empty string.
              if (befehl == "DATA_CATEGORIES:" && happ.Categories.ToString() != befehle) {
                try {
                  happ.Categories.Clear();
                  for (int i = 1; __Global.ItemListe(befehle, i) != ""; i++) {
                    happ.Categories.Add(__Global.ItemListe(befehle, i));
                  }
                } catch (Exception) {
                }
              } 
              // For importance and sensitivity, values other than the listed names leave the
              // current setting unchanged.
              if (befehl == "DATA_IMPORTANCE:") {
                if (befehle == "Low") {
                  happ.Importance = Importance.Low;
                }
                if (befehle == "Normal") {
                  happ.Importance = Importance.Normal;
                }
                if (befehle == "High") {
                  happ.Importance = Importance.High;
                }
              }
              if (befehl == "DATA_SENSITIVITY:") {
                if (befehle == "Normal") {
                  happ.Sensitivity = Sensitivity.Normal;
                }
                if (befehle == "Private") {
                  happ.Sensitivity = Sensitivity.Private;
                }
              }
              // nv props
              if (befehl == "DATA_NVSCALENDER:") {
                // An empty value removes the extended property instead of storing an empty string;
                // SendAppointment likewise skips empty values.
                if (befehle != "") {
                  happ.SetExtendedProperty(propDef, befehle);
                } else {
                  happ.RemoveExtendedProperty(propDef);
                }
              }
              if (befehl == "DATA_NVSCALENDERA:") {
                if (befehle != "") {
                  happ.SetExtendedProperty(propDefA, befehle);
                } else {
                  happ.RemoveExtendedProperty(propDefA);
                }
              }
              if (befehl == "DATA_NVSORIGIN:") {
                if (befehle != "") {
                  happ.SetExtendedProperty(propDefO, befehle);
                } else {
                  happ.RemoveExtendedProperty(propDefO);
                }
              }
              // recurrencedata
              if (befehl == "DATA_RP_INTERVAL:") {
                RP_Interval = 1;
                int.TryParse(befehle, out RP_Interval);
              }
              if (befehl == "DATA_RP_DAYSOFTHEWEEK:") {
                RP_DaysOfTheWeek = befehle;
              }
              if (befehl == "DATA_RP_DAYOFMONTH:") {
                RP_DayOfMonth = 1;
                int.TryParse(befehle, out RP_DayOfMonth);
              }
              if (befehl == "DATA_RP_DAYOFWEEK:") {
                RP_DayOfWeek = DayOfTheWeek.Monday;
                ival = 1;
                int.TryParse(befehle, out ival);
                // The number is cast straight to the enum, mirroring the integer values
                // SendAppointment writes for DATA_RP_DAYOFWEEK, DATA_RP_DAYOFWEEKINDEX and
                // DATA_RP_MONTH.
                RP_DayOfWeek = (DayOfTheWeek)ival;
              }
              if (befehl == "DATA_RP_DAYOFWEEKINDEX:") {
                RP_DayOfWeekIndex = DayOfTheWeekIndex.First;
                ival = 1;
                int.TryParse(befehle, out ival);
                RP_DayOfWeekIndex = (DayOfTheWeekIndex)ival;
              }
              if (befehl == "DATA_RP_MONTH:") {
                RP_Month = Month.January;
                ival = 1;
                int.TryParse(befehle, out ival);
                RP_Month = (Month)ival;
              }
              if (befehl == "DATA_RP_HASEND:") {
                // Compared without regard to case, so the True text that SendAppointment writes
                // for HasEnd matches.
                if (String.Compare(befehle, "TRUE", true) == 0) {
                  RP_IsEnd = true;
                } else {
                  RP_IsEnd = false;
                }
              }
              if (befehl == "DATA_RP_ENDDATE:") {
                RP_EndDate = DateTime.ParseExact(befehle, "dd.MM.yyyy HH:mm", null);
                // An end date before the appointment start is raised to the start, using whatever
                // start has been set so far.
                if (RP_EndDate<happ.Start) {
                  RP_EndDate=happ.Start;
                }
              }
              if (befehl == "DATA_RP_NUMBEROF:") {
                RP_NumberOfEnds = 1;
                int.TryParse(befehle, out RP_NumberOfEnds);
              }
              // Sets the range of the pattern that happ currently has: no end when DATA_RP_HASEND
              // was not true, an occurrence count when DATA_RP_NUMBEROF arrived, and the end date
              // otherwise. Example: HASEND True with NUMBEROF 10 gives ten occurrences; HASEND
              // True alone uses DATA_RP_ENDDATE.
              if (befehl == "DATA_RP_FINIT:") {
                if (!RP_IsEnd) {
                  happ.Recurrence.NeverEnds();
                } else if (RP_NumberOfEnds > -1) {
                  happ.Recurrence.NumberOfOccurrences = RP_NumberOfEnds;
                } else {
                  happ.Recurrence.EndDate = RP_EndDate;
                }
              }
              // A new pattern is built from happ.Start only when the type, or one of the
              // parameters compared for it, differs from the current pattern, so an unchanged
              // series keeps its existing pattern object and range. The weekly case compares the
              // days as text and builds the day array with MakeStringToDayOfweekArray.
              if (befehl == "DATA_RP_TYPE:") {
                if (befehle == "DAILY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(DailyPattern) || (happ.Recurrence as DailyPattern).Interval != RP_Interval) {
                    happ.Recurrence = new DailyPattern(happ.Start, RP_Interval);
                  }
                }
                if (befehle == "WEEKLY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(WeeklyPattern) || (happ.Recurrence as WeeklyPattern).Interval != RP_Interval || (happ.Recurrence as WeeklyPattern).DaysOfTheWeek.ToString() != RP_DaysOfTheWeek) {
                    happ.Recurrence = new WeeklyPattern(happ.Start, RP_Interval, MakeStringToDayOfweekArray(RP_DaysOfTheWeek));
                  }
                }
                if (befehle == "MONTHLY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(MonthlyPattern) || (happ.Recurrence as MonthlyPattern).Interval != RP_Interval || (happ.Recurrence as MonthlyPattern).DayOfMonth != RP_DayOfMonth) {
                    happ.Recurrence = new MonthlyPattern(happ.Start, RP_Interval, RP_DayOfMonth);
                  }
                }
                if (befehle == "RELMONTHLY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(RelativeMonthlyPattern) || (happ.Recurrence as RelativeMonthlyPattern).Interval != RP_Interval || (happ.Recurrence as RelativeMonthlyPattern).DayOfTheWeek != RP_DayOfWeek || (happ.Recurrence as RelativeMonthlyPattern).DayOfTheWeekIndex != RP_DayOfWeekIndex) {
                    happ.Recurrence = new RelativeMonthlyPattern(happ.Start, RP_Interval, RP_DayOfWeek, RP_DayOfWeekIndex);
                  }
                }
                if (befehle == "YEARLY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(YearlyPattern) || (happ.Recurrence as YearlyPattern).Month != RP_Month || (happ.Recurrence as YearlyPattern).DayOfMonth != RP_DayOfMonth) {
                    happ.Recurrence = new YearlyPattern(happ.Start, RP_Month, RP_DayOfMonth);
                  }
                }
                if (befehle == "RELYEARLY") {
                  if (happ.Recurrence == null || happ.Recurrence.GetType() != typeof(RelativeYearlyPattern) || (happ.Recurrence as RelativeYearlyPattern).Month != RP_Month || (happ.Recurrence as RelativeYearlyPattern).DayOfTheWeek != RP_DayOfWeek || (happ.Recurrence as RelativeYearlyPattern).DayOfTheWeekIndex != RP_DayOfWeekIndex) {
                    happ.Recurrence = new RelativeYearlyPattern(happ.Start, RP_Month, RP_DayOfWeek, RP_DayOfWeekIndex);
                  }
                }
              }
            }
          } catch (Exception e) {
            errormsg = e.Message;
            this.Logdateischreiben("S19: " + e.Message);
            if (speichern) {
              MerkerErrorString = e.Message;
            }
          }
        }
        // The reply is ENTRYID:, preceded by ERROR: SAVE DATA when the write failed. If the id
        // cannot be read, the reply becomes ERROR: with the last recorded message.
        try {
          if (!speichern) {
            this.writeln(state, "ENTRYID:" + happ.Id);
          } else {
            this.writeln(state, "ERROR: SAVE DATA " + MerkerErrorString);
            this.Logdateischreiben("ERROR: SAVE DATA "+MerkerErrorString);
            this.writeln(state, "ENTRYID:" + happ.Id);
          }
        } catch (Exception e) {
          this.writeln(state, "ERROR:" + errormsg);
          this.Logdateischreiben("S20: " + e.Message);
        }
      } catch (Exception e) {
        // Failures at this level are logged without a reply line.
        this.Logdateischreiben("SE: " + e.Message);
      }
    }
    
    /// <summary>
    /// Deletes one item by its EWS id, moving it to Deleted Items without sending cancellations.
    /// Replies OK:, ERROR: EMPTY for an empty id, or ERROR: with the bind or delete failure.
    /// </summary>
    public void LoescheApp(TcpLib.ConnectionState state, string hICalUid) {
      Appointment happ;
      string errormsg;

      try {
        if (hICalUid != "") {
          happ = Appointment.Bind(EService, new ItemId(hICalUid));
          happ.Delete(DeleteMode.MoveToDeletedItems, SendCancellationsMode.SendToNone);
          this.writeln(state, "OK:");
        } else {
          this.writeln(state, "ERROR: EMPTY");
        }
      } catch (Exception e) {
        errormsg = e.Message;
        this.writeln(state, "ERROR:" + errormsg);
      }
    }
    
    /// <summary>
    /// Reads EXCHL_ lines up to EXCHLOGINDATAEND: to collect login, password, domain and service
    /// URL; they may come in any order, and unknown lines are ignored. A new ExchangeService with
    /// network credentials is built only when one of these values differs from the stored ones or
    /// no session exists; otherwise the existing session is kept. The reply is OK: or the stage
    /// message in errormsg.
    /// </summary>
    public void LoginToExchangeServerUserPWMode(TcpLib.ConnectionState state) {
      string empfangsstr, befehl, befehle, lserviceurl, llogin, lpassw, ldomain;
      bool ok;
      bool neuanmelden;
      string errormsg=null;

      try {
        ok = false;
        neuanmelden = false;
        // errormsg is updated before each stage so the reply names the stage that failed. For
        // example, an invalid service URL makes the Uri constructor throw after the message has
        // changed, and the client receives "Error Login to Exchange Service".
        errormsg = "ERROR:";
        llogin = "";
        lpassw = "";
        lserviceurl = "";
        ldomain = "";
        befehl = "";
        while (befehl != "EXCHLOGINDATAEND:") {
          empfangsstr = this.readln(state);
          __Global.DecodiereBefehl(empfangsstr, out befehl, out befehle);
          if (befehl == "EXCHL_LOGIN:") {
            llogin = befehle;
          }
          if (befehl == "EXCHL_PASSW:") {
            lpassw = befehle;
          }
          if (befehl == "EXCHL_DOMAIN:") {
            ldomain = befehle;
          }
          if (befehl == "EXCHL_SERVICEURL:") {
            lserviceurl = befehle;
          }
        }
        if (aktlogin != llogin) {
          neuanmelden = true;
        }
        if (aktpassw != lpassw) {
          neuanmelden = true;
        }
        if (aktdomain != ldomain) {
          neuanmelden = true;
        }
        if (aktUrl != lserviceurl) {
          neuanmelden = true;
        }
        //test aktuelle verbindung und version
        if (neuanmelden == true || EService == null) {
          aktlogin = llogin;
          aktpassw = lpassw;
          aktdomain = ldomain;
          aktUrl = lserviceurl;
          try {
            errormsg = "Error Connect to Exchange Service";
            EService = null;
            // This mode targets the Exchange2007_SP1 schema level; the app-mode session uses the
            // library's default version instead.
            EService = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

            errormsg = "Error Login to Exchange Service";

            EService.Credentials = new NetworkCredential(llogin, lpassw, ldomain);
            EService.Url = new System.Uri(lserviceurl);
            ok = true;
          } catch (Exception e) {
            ok = false;
          }
        } else {
          ok = true;
        }
      } catch (Exception e) {
        ok = false;
      }
      if (ok) {
        this.writeln(state, "OK:");
      } else {
        this.writeln(state, errormsg);
      }

    }
    
    /// <summary>
    /// Logs in with an application identity using the OAuth client-credentials flow of MSAL. EXCHL_
    /// lines up to EXCHLOGINASAPPEND: supply app id, tenant, client secret, service URL and the
    /// mailbox to impersonate. A new token and session are obtained when any value changed, no
    /// session exists, or the stored token has expired; otherwise the current session is kept. The
    /// reply is OK: or the last stage message.
    /// </summary>
    public async System.Threading.Tasks.Task LoginToExchangeServerAppMode(TcpLib.ConnectionState state) {
      string empfangsstr, hbefehl, hinfo;
      string happID="", htenanID="", hurl="", hImpersonatedUserId="", hClientsecret="";
      bool hok;
      bool hneuanmelden;
      string herrormsg;

      hok = false;
      hneuanmelden = false;
      herrormsg = "ERROR:";
      try {
        hbefehl = "";
        //
        // get appl infos 
        //
        this.Logdateischreiben("APP MODE LOGIN 0");
        // Lines may come in any order, unknown command words are ignored, and a field that is not
        // sent stays empty.
        while (hbefehl != "EXCHLOGINASAPPEND:") {
          empfangsstr = this.readln(state);
          __Global.DecodiereBefehl(empfangsstr, out hbefehl, out hinfo);
          if (hbefehl == "EXCHL_APPID:") {
            happID = hinfo;
          }
          if (hbefehl == "EXCHL_TENANID:") {
            htenanID = hinfo;
          }
          if (hbefehl == "EXCHL_CLIENTSECRET:") {
            hClientsecret = hinfo;
          }
          if (hbefehl == "EXCHL_SERVICEURL:") {
            hurl = hinfo;
          }
          if (hbefehl == "EXCHL_IMPERSONATEUSERID:") {
            hImpersonatedUserId = hinfo;
          }
        }
        //
        // check if aktivate new login id nessesarry 
        //
        if (aktAppID != happID) {
          hneuanmelden = true;
        }
        if (aktTenanID != htenanID) {
          hneuanmelden = true;
        }
        if (aktClientsecret != hClientsecret) {
          hneuanmelden = true;
        }
        if (aktUrl != hurl) {
          hneuanmelden = true;
        }
        if (aktImpersonatedUserId != hImpersonatedUserId) {
          hneuanmelden = true;
        }
        // Example: a repeated login with identical values after the token's ExpiresOn time still
        // rebuilds the session, because aktTokenAblauf <= UtcNow.
        if (hneuanmelden == true || EService == null || aktTokenAblauf <= DateTimeOffset.UtcNow) {
          aktAppID = happID;
          aktTenanID = htenanID;
          aktClientsecret = hClientsecret;
          aktUrl = hurl;
          aktImpersonatedUserId = hImpersonatedUserId;
          try {
            herrormsg = "Error Connect to Exchange Service as APP";
            // get app token
            string[] ewsScopes = new string[] { "https://outlook.office.com/.default" };
            // The authority is the tenant given by aktTenanID in the public cloud, with authority
            // validation turned on.
            IConfidentialClientApplication app = ConfidentialClientApplicationBuilder.Create(aktAppID).WithAuthority(AzureCloudInstance.AzurePublic, aktTenanID, true).WithClientSecret(aktClientsecret).Build();
            AuthenticationResult hresult = await app.AcquireTokenForClient(ewsScopes).ExecuteAsync();
            // The expiry is kept so a later login command can tell whether this token is still
            // valid; the token is renewed only on such a later login command.
            aktTokenAblauf = hresult.ExpiresOn;
            EService = new ExchangeService();
            EService.Url = new Uri(hurl);
            EService.Credentials = new OAuthCredentials(hresult.AccessToken);
            // Every request of this session acts as aktImpersonatedUserId unless a later handler
            // switches impersonation.
            EService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, aktImpersonatedUserId);
            //
            // add headers http://aka.ms/MailboxHttpHeaders
            // 
            this.AddHeaderInfos();
            hok = true;
          } catch (Exception e) {
            hok = false;
            this.Logdateischreiben("ERROR APP MODE LOGIN 0: " + e.Message);
          }
        } else {
          hok = true;
        }
      } catch (Exception e) {
        hok = false;
        this.Logdateischreiben("ERROR APP MODE LOGIN 1: " + e.Message);
      }
      if (hok) {
        this.writeln(state, "OK:");
      } else {
        this.writeln(state, herrormsg);
      }
    }
    
    //
    // CONVERT FUNCTIONS
    //
    public DayOfTheWeek[] MakeStringToDayOfweekArray(string hstr) {
      // Turns a list of day names into an array for WeeklyPattern. A first pass counts items until
      // __Global.ItemListe returns an empty string and sizes the array for 1 to 10 items. A second
      // pass maps each name, compared without regard to case, to the element at the same position.
      // Example: the items MONDAY and friday give {Monday, Friday}. A name that matches none stays
      // at the enum default; zero items return null, and more than ten leave ret null, so the
      // second pass throws.
      int cnt;
      int zahl;
      DayOfTheWeek[] ret = null;

      cnt = 1;
      while (__Global.ItemListe(hstr, cnt) != "") {
        cnt++;
      }
      zahl = (cnt - 1);
      if (zahl == 1) {
        ret = new DayOfTheWeek[1];
      }
      if (zahl == 2) {
        ret = new DayOfTheWeek[2];
      }
      if (zahl == 3) {
        ret = new DayOfTheWeek[3];
      }
      if (zahl == 4) {
        ret = new DayOfTheWeek[4];
      }
      if (zahl == 5) {
        ret = new DayOfTheWeek[5];
      }
      if (zahl == 6) {
        ret = new DayOfTheWeek[6];
      }
      if (zahl == 7) {
        ret = new DayOfTheWeek[7];
      }
      if (zahl == 8) {
        ret = new DayOfTheWeek[8];
      }
      if (zahl == 9) {
        ret = new DayOfTheWeek[9];
      }
      if (zahl == 10) {
        ret = new DayOfTheWeek[10];
      }
      cnt = 1;
      while (__Global.ItemListe(hstr, cnt) != "") {
        string dayofweek;
        dayofweek = __Global.ItemListe(hstr, cnt);
        if (String.Compare(dayofweek, "MONDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Monday;
        }
        if (String.Compare(dayofweek, "TUESDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Tuesday;
        }
        if (String.Compare(dayofweek, "WEDNESDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Wednesday;
        }
        if (String.Compare(dayofweek, "THURSDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Thursday;
        }
        if (String.Compare(dayofweek, "FRIDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Friday;
        }
        if (String.Compare(dayofweek, "SATURDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Saturday;
        }
        if (String.Compare(dayofweek, "SUNDAY", true) == 0) {
          ret[cnt - 1] = DayOfTheWeek.Sunday;
        }
        cnt++;
      }
      return ret;
    }

    /// <summary>
    /// Writes one appointment as a block that starts with NEWAPP: and ends with SAVEAPP:, one DATA_
    /// line per field, using the tags SpeichereApp reads. Some fields are read inside their own try
    /// blocks and are skipped when they cannot be read; any other failure ends the block early with
    /// ERRAPP: and the message instead of SAVEAPP:. The caller must have loaded every property used
    /// here, since a property that was not loaded throws when read.
    /// </summary>
    public void SendAppointment(TcpLib.ConnectionState state, Appointment happ) {
      string text = null;
      string userconfig;
      ExtendedPropertyDefinition prop;
      ExtendedPropertyDefinition propA;
      ExtendedPropertyDefinition propO;
      AlternateId aid;
      AlternateIdBase said;
      AlternateId naid;
      string errormsg = null;

      try {
        this.writeln(state, "NEWAPP:");
        this.writeln(state, "DATA_ICALUID:" + happ.Id);
        try {
          // Converts the EWS id to the hex entry id form, using the organizer's address as the
          // mailbox; TranslateID does the reverse. A failure only drops the DATA_OUTLOOKID: line.
          aid = new AlternateId();
          aid.Format = IdFormat.EwsId;
          aid.Mailbox = happ.Organizer.Address;
          aid.UniqueId = happ.Id.ToString();

          said = EService.ConvertId(aid, IdFormat.HexEntryId);
          naid = said as AlternateId;
          this.writeln(state, "DATA_OUTLOOKID:" + naid.UniqueId);
        } catch (Exception e) {
          errormsg = e.Message;
        }
        try {
          this.writeln(state, "DATA_PARENTFOLDERID:" + happ.ParentFolderId);
        } catch (Exception e) {
        }
        this.writeln(state, "DATA_SUBJECT:" + happ.Subject);
        // Times are sent as dd.MM.yyyy HH:mm, the format SpeichereApp parses for DATA_START and
        // DATA_END.
        this.writeln(state, "DATA_START:" + happ.Start.ToString("dd.MM.yyyy HH:mm"));
        this.writeln(state, "DATA_END:" + happ.End.ToString("dd.MM.yyyy HH:mm"));
        this.writeln(state, "DATA_LOCATION:" + happ.Location);
        // reminder - do not use reminderminutesbeforestartapp, only use same as itemschema
        try {
          this.writeln(state, "DATA_REMINDERMINUTES:" + happ.ReminderMinutesBeforeStart);
        } catch (Exception e) {
        }
        try {
          this.writeln(state, "DATA_REMINDERSET:" + happ.IsReminderSet);
        } catch (Exception e) {
        }
        // mark
        this.writeln(state, "DATA_CATEGORIES:" + happ.Categories);
        // priority
        this.writeln(state, "DATA_IMPORTANCE:" + happ.Importance);
        // sensitivity
        this.writeln(state, "DATA_SENSITIVITY:" + happ.Sensitivity);
        // modified
        this.writeln(state, "DATA_LASTMODIFIEDTIME:" + happ.LastModifiedTime.ToString("dd.MM.yyyy HH:mm"));
        this.writeln(state, "DATA_ALLDAYEVENT:" + happ.IsAllDayEvent.ToString());
        // body - split
        text = happ.Body.ToString();
        // A CRLF inside the body would end the reply line early, so each one becomes a null
        // character. A bare LF or CR stays as it is, since the framing ends a line only at the
        // CRLF pair.
        text = text.Replace("\r\n", "\0");
        // Long bodies go out in 32768-character pieces, the first as DATA_BODY: and the rest as
        // DATA_BODY2:. Example: 70000 characters give pieces of 32768, 32768 and 4464, while
        // exactly 32768 gives one DATA_BODY: line and no continuation.
        if (text.Length >= 32768) {
          try {
            this.writeln(state, "DATA_BODY:" + text.Substring(0, 32768));
            text = text.Substring(32768, text.Length - 32768);
            while (text.Length > 0) {
              this.writeln(state, "DATA_BODY2:" + text.Substring(0, Math.Min(text.Length, 32768)));
              text = text.Substring(0 + Math.Min(text.Length, 32768), text.Length - Math.Min(text.Length, 32768));
            }
          } catch (Exception e) {
          }
        } else {
          this.writeln(state, "DATA_BODY:" + text);
        }
        // recurrence
        if (happ.AppointmentType == AppointmentType.RecurringMaster) {
          // TS marks a series master, whose pattern, range and exceptions follow. A single item
          // sends an empty state, and any other type, such as an occurrence or an exception, sends
          // TSA.
          this.writeln(state, "DATA_RECURRENCESTATE:TS");
          this.writeln(state, "DATA_RP_HASEND:" + happ.Recurrence.HasEnd.ToString());
          // We will only return a value for this property if the recurrence has an end date, that is HasEnd is set to true. 
          if (happ.Recurrence.HasEnd) {
            // The number of occurrences for this recurring item.
            try {
              // NumberOfOccurrences and EndDate are nullable, and .Value throws when one is
              // absent, so each is sent in its own try and only those with a value reach the
              // client.
              this.writeln(state, "DATA_RP_NUMBEROF:" + happ.Recurrence.NumberOfOccurrences.Value.ToString());
            } catch (Exception e) {
            }
            // The end date for the recurring item.
            try {
              this.writeln(state, "DATA_RP_ENDDATE:" + happ.Recurrence.EndDate.Value.ToString("dd.MM.yyyy HH:mm"));
            } catch (Exception e) {
            }
            // The start date for the recurring item.
            try {
              this.writeln(state, "DATA_RP_STARTDATE:" + happ.Recurrence.StartDate.ToString("dd.MM.yyyy HH:mm"));
            } catch (Exception e) {
            }
          }
          // Determine the type of recurrence that has been set for the appointment. This will be one of the following types:
          //  DailyPattern: This appointment is repeated on a daily basis.
          //  DailyRegeneratioPattern: This appointment is repeated daily after a number of days following its completion.
          //  MonthlyPattern: This appointment is repeated monthly on a specific day, for example, the 3rd of each month.
          //  MonthlyRegenerationPattern: This appointment is repeated on a monthly basis.
          //  RelativeMonthlyPattern: This appointment is repeated monthly on a day of the week, for example the first Monday of each month.
          //  RelativeYearlyPattern: This appointment is repeated yearly on a relative date, for example the third Tuesday of April each year.
          //  WeeklyPattern: This appointment is repeated on a weekly basis.
          //  WeeklyRegenerationPattern:This appointment is repeated weekly after a number of weeks following its completion.
          //  YearlyPattern: This appointment is repeated yearly on a specific day, for example the 4th of July each year.
          //  YearlyRegenerationPattern: This appointment is repeated yearly after a number of years following its completion.
          // daily/relative daily
          if (happ.Recurrence.GetType() == typeof(DailyPattern)) {
            // Types are matched exactly with GetType, so each pattern class produces one
            // DATA_RP_TYPE line. Regeneration patterns send only their type name with an RG
            // suffix.
            this.writeln(state, "DATA_RP_TYPE:" + "DAILY");
            this.writeln(state, "DATA_RP_INTERVAL:" + (happ.Recurrence as DailyPattern).Interval.ToString());
          }
          if (happ.Recurrence.GetType() == typeof(DailyRegenerationPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "DAILYRG");
          }
          // weekly
          if (happ.Recurrence.GetType() == typeof(WeeklyPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "WEEKLY");
            this.writeln(state, "DATA_RP_DAYSOFTHEWEEK:" + (happ.Recurrence as WeeklyPattern).DaysOfTheWeek.ToString());
            this.writeln(state, "DATA_RP_INTERVAL:" + (happ.Recurrence as WeeklyPattern).Interval.ToString());
          }
          if (happ.Recurrence.GetType() == typeof(WeeklyRegenerationPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "WEEKLYRG");
          }
          // monthly
          if (happ.Recurrence.GetType() == typeof(MonthlyPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "MONTHLY");
            this.writeln(state, "DATA_RP_DAYOFMONTH:" + (happ.Recurrence as MonthlyPattern).DayOfMonth.ToString());
            this.writeln(state, "DATA_RP_INTERVAL:" + (happ.Recurrence as MonthlyPattern).Interval.ToString());
          }
          if (happ.Recurrence.GetType() == typeof(RelativeMonthlyPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "RELMONTHLY");
            // Day of week, week index and month go out as the enum's integer value, which
            // SpeichereApp casts back.
            this.writeln(state, "DATA_RP_DAYOFWEEK:" + ((int)(happ.Recurrence as RelativeMonthlyPattern).DayOfTheWeek).ToString());
            this.writeln(state, "DATA_RP_DAYOFWEEKINDEX:" + ((int)(happ.Recurrence as RelativeMonthlyPattern).DayOfTheWeekIndex).ToString());
            this.writeln(state, "DATA_RP_INTERVAL:" + (happ.Recurrence as RelativeMonthlyPattern).Interval.ToString());
          }
          if (happ.Recurrence.GetType() == typeof(MonthlyRegenerationPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "MONTHLYRG");
          }
          // yearly
          if (happ.Recurrence.GetType() == typeof(YearlyPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "YEARLY");
            this.writeln(state, "DATA_RP_DAYOFMONTH:" + (happ.Recurrence as YearlyPattern).DayOfMonth.ToString());
            this.writeln(state, "DATA_RP_MONTH:" + ((int)(happ.Recurrence as YearlyPattern).Month).ToString());
          }
          if (happ.Recurrence.GetType() == typeof(RelativeYearlyPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "RELYEARLY");
            this.writeln(state, "DATA_RP_DAYOFWEEK:" + ((int)(happ.Recurrence as RelativeYearlyPattern).DayOfTheWeek).ToString());
            this.writeln(state, "DATA_RP_DAYOFWEEKINDEX:" + ((int)(happ.Recurrence as RelativeYearlyPattern).DayOfTheWeekIndex).ToString());
            this.writeln(state, "DATA_RP_MONTH:" + ((int)(happ.Recurrence as RelativeYearlyPattern).Month).ToString());
          }
          if (happ.Recurrence.GetType() == typeof(YearlyRegenerationPattern)) {
            this.writeln(state, "DATA_RP_TYPE:" + "YEARLYRG");
          }
          // read exeception - modified occurrences
          OccurrenceInfoCollection mycoll = happ.ModifiedOccurrences;
          // Each modified occurrence is bound again to read its original start, one request per
          // exception. The line holds the occurrence id, a tab and that original start.
          if (mycoll != null) {
            foreach (OccurrenceInfo eintrag in mycoll) {
              Appointment ein = Appointment.Bind(EService, eintrag.ItemId);
              this.writeln(state, "DATA_EXCEPT_MOD:" + ein.Id + "\t" + ein.OriginalStart.ToString("dd.MM.yyyy HH:mm"));
            }
          }
          // read exeception - deleted occurrences
          DeletedOccurrenceInfoCollection mycoll2 = happ.DeletedOccurrences;
          // Deleted occurrences have no item to bind, so only their original start is sent.
          if (mycoll2 != null) {
            foreach (DeletedOccurrenceInfo eintrag in mycoll2) {
              this.writeln(state, "DATA_EXCEPT_DEL:" + eintrag.OriginalStart.ToString("dd.MM.yyyy HH:mm"));
            }
          }
        } else {
          if (happ.AppointmentType == AppointmentType.Single) {
            this.writeln(state, "DATA_RECURRENCESTATE:");
          } else {
            this.writeln(state, "DATA_RECURRENCESTATE:TSA");
          }
        }
        // nv props
        prop = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDER", MapiPropertyType.String);
        propA = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSCALENDERA", MapiPropertyType.String);
        propO = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.PublicStrings, "NVSORIGIN", MapiPropertyType.String);
        // TryGetProperty leaves userconfig null when the property is not set on the item, and only
        // non-empty values are written.
        happ.TryGetProperty(prop, out userconfig);
        if (userconfig != null && userconfig != "") {
          this.writeln(state, "DATA_NVSCALENDER:" + userconfig);
        }
        happ.TryGetProperty(propA, out userconfig);
        if (userconfig != null && userconfig != "") {
          this.writeln(state, "DATA_NVSCALENDERA:" + userconfig);
        }
        happ.TryGetProperty(propO, out userconfig);
        if (userconfig != null && userconfig != "") {
          this.writeln(state, "DATA_NVSORIGIN:" + userconfig);
        }
        this.writeln(state, "SAVEAPP:");
      } catch (Exception e) {
        errormsg = e.Message;
        this.writeln(state, "ERRAPP:" + errormsg);
      }
    }
    
    /// <summary>
    /// Converts a hex entry id to an EWS id, the reverse of the DATA_OUTLOOKID: conversion in
    /// SendAppointment. It reads two more lines whose info parts are the mailbox address and the
    /// hex id. It replies with the bare EWS id, or with an empty line when the conversion fails.
    /// </summary>
    public void TranslateID(TcpLib.ConnectionState state) {
      string empfangsstr, befehl, befehle;
      string hmail, hicalid;
      AlternateId aid;
      string errormsg;

      empfangsstr = this.readln(state);
      __Global.DecodiereBefehl(empfangsstr, out befehl, out befehle);
      hmail = befehle;
      empfangsstr = this.readln(state);
      __Global.DecodiereBefehl(empfangsstr, out befehl, out befehle);
      hicalid = befehle;
      aid = new AlternateId();
      aid.Format = IdFormat.HexEntryId;
      aid.Mailbox = hmail;
      aid.UniqueId = hicalid;
      try {
        AlternateIdBase said = EService.ConvertId(aid, IdFormat.EwsId);
        AlternateId naid = said as AlternateId;
        this.writeln(state, naid.UniqueId);
      } catch (Exception e) {
        errormsg = e.Message;
        this.writeln(state, "");
      }
    }

    #endregion

    #region LogFunctions
    /// <summary>
    /// Appends one line to CALDOTNETSVC.TXT in aktLogFileDirectory, opening and closing the file on
    /// every call. OpenOrCreate with a seek to the end appends without truncating. The line is the
    /// current time followed directly by hstr, with no separator. Any error is swallowed, so
    /// logging never interrupts a command.
    /// </summary>
    public void Logdateischreiben(string hstr) {
      try {
        // Schreibt String in die Logdatei
        string LogFilename = "CALDOTNETSVC.TXT";
        FileStream fs = new FileStream(this.aktLogFileDirectory + LogFilename, FileMode.OpenOrCreate, FileAccess.Write);
        StreamWriter m_streamWriter = new StreamWriter(fs);
        m_streamWriter.BaseStream.Seek(0, SeekOrigin.End);
        m_streamWriter.WriteLine(DateTime.Now.ToString() + hstr);
        m_streamWriter.Close();
        fs.Close();
      } catch (Exception e) {
      }
    }


    /// <summary>
    /// Stores the log limits, with an unparsable number becoming 0, then runs a rotation check at
    /// once and replies OK:.
    /// </summary>
    public void SetLogFileInfos(TcpLib.ConnectionState state, string hsize, string hcount, string hdirectory) {
      string errormsg;

      try {
        int ival;
        int.TryParse(hcount, out ival);
        aktLogFileCount = ival;
        int.TryParse(hsize, out ival);
        aktLogFileSizeinMB = ival;
        aktLogFileDirectory = hdirectory;
        this.CheckLogFileSizes();
        this.writeln(state,"OK:");
      } catch (Exception e) {
        errormsg = e.Message;
        this.writeln(state, "ERROR SetLogFileInfos:" + errormsg);
        this.Logdateischreiben("ERROR SetLogFileInfos:" + errormsg);
      }
    }

    /// <summary>
    /// Rotates the log when the main file is larger than aktLogFileSizeinMB whole megabytes. The
    /// size is divided by 1048576 with integer division, so with a limit of 5 a 5.9 MB file is kept
    /// and a 6 MB file is rotated. A missing main file makes FileInfo.Length throw, and the outer
    /// catch then skips the check.
    /// </summary>
    public void CheckLogFileSizes() {
      try {
        string n, oldfile, newfile;
        int i;

        n = "CALDOTNETSVC";
        FileInfo mfi;
        mfi = new FileInfo(this.aktLogFileDirectory + n + ".TXT");
        if (mfi.Length / 1048576 > this.aktLogFileSizeinMB) {
          int loopendwert = 2;
          // Shifts numbered files up from the top: for i from aktLogFileCount-1 down to 2, file
          // i-1 replaces file i. Example with a count of 3: CALDOTNETSVC1 becomes CALDOTNETSVC2,
          // then the main file becomes CALDOTNETSVC1, so at most three files remain. With a count
          // of 2 or less this loop does not run, and only the main file moves to CALDOTNETSVC1.
          for (i = (this.aktLogFileCount - 1); i >= loopendwert; i--) {
            oldfile = this.aktLogFileDirectory + n + (i - 1).ToString() + ".TXT";
            newfile = this.aktLogFileDirectory + n + i.ToString() + ".TXT";
            // The target is deleted first because File.Move fails when the destination already
            // exists.
            if (System.IO.File.Exists(newfile)) {
              try {
                System.IO.File.Delete(newfile);
              } catch (Exception e) {
              }
            }
            if (System.IO.File.Exists(oldfile)) {
              try {
                System.IO.File.Move(oldfile, newfile);
              } catch (Exception e) {
              }
            }
          }
          // alte logdatei umbennanen
          oldfile = this.aktLogFileDirectory + n + ".TXT";
          newfile = this.aktLogFileDirectory + n + "1" + ".TXT";
          if (System.IO.File.Exists(newfile)) {
            try {
              System.IO.File.Delete(newfile);
            } catch (Exception e) {
            }
          }
          if (System.IO.File.Exists(oldfile)) {
            try {
              System.IO.File.Move(oldfile, newfile);
            } catch (Exception e) {
            }
          }
        }
      } catch (Exception e) {
      }
    }
    #endregion

    /// <summary>
    /// Points the X-AnchorMailbox header at aktImpersonatedUserId, overwriting any existing entry,
    /// so requests of the shared session are routed to the impersonated mailbox. When the id is the
    /// empty string, the header is left as it was.
    /// </summary>
    public void AddHeaderInfos() {
      string errormsg;

      try {
        if (aktImpersonatedUserId!="") {
          if (EService.HttpHeaders.ContainsKey("X-AnchorMailbox")) {
            EService.HttpHeaders["X-AnchorMailbox"] = aktImpersonatedUserId;
          } else {
            EService.HttpHeaders.Add("X-AnchorMailbox", aktImpersonatedUserId);
          }
        }
      } catch (Exception e) {
        errormsg = e.Message;
        this.Logdateischreiben("ERROR AddHeaderInfos:" + errormsg);
      }
    }
  }

  

}
