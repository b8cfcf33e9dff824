using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BraviVio;
using BraviVio.Example;
using static BraviVio.Example.Program;
using Xunit;

public class LibraryTests {
   /// <summary>
   /// Collects status names and log lines in one list in call order, keeps the cancel handle the
   /// agent sets, and stores the overall item label and progress so tests can read their final
   /// values.
   /// </summary>
   private class Recorder : IProgressPresenter, IExportItemHandler, ILogger {
      public List<string> Lines = new List<string>();
      public bool CancelAfterFirst;
      public ICancelable Cancelable { get; set; }
      public double CurrentProgressValue { set { } }
      public string CurrentProgressLabel { set { } }
      public double OverAllProgressValue { get; set; }
      public string OverAllFoldersLabel { set { } }
      public string OverAllItemsLabel { get; set; }
      /// <summary>
      /// With CancelAfterFirst set, every progress message calls Cancel, not only the first; it
      /// relies on Cancelable being set before any message arrives.
      /// </summary>
      public string ProgressMessage { set { if (this.CancelAfterFirst) { this.Cancelable.Cancel(); } } }

      public void NotifyStatusChanged(ExportStatus newStatus, IExportItem forThis) {
         this.Lines.Add(newStatus.ToString());
      }

      public void WriteLog(string logString) {
         this.Lines.Add(logString);
      }
   }

   /// <summary>
   /// A new GUID-named path gives each test its own store in the static PSTFiles table; extra
   /// folders join the store after Inbox, Contacts and Calendar.
   /// </summary>
   private static PSTSession Open(params MAPIObject[] extraFolders) {
      string pst = Guid.NewGuid().ToString() + ".pst";
      AddSamplePST(pst).Children.AddRange(extraFolders);
      MAPIInit.Initialize("user", "");
      return new PSTSession(pst);
   }

   /// <summary>
   /// Fills only the output folder and packing a test left unset, so its own choices stand; the
   /// report lands beside the output folder as its path plus .txt.
   /// </summary>
   private static ExportResult Export(ExportSettings settings, Recorder recorder, params MAPIObject[] extraFolders) {
      PSTSession session = Open(extraFolders);
      settings.OutputFolderPath = settings.OutputFolderPath ?? Directory.CreateTempSubdirectory().FullName;
      settings.ExportPacking = settings.ExportPacking ?? ExportPackingType.kSeparateAssets;
      settings.ExportItems = ExportItems(session, new AddressBook(session));
      return new MailExportAgentFactory().GetMailExportAgent(settings).DoExport(recorder, recorder, recorder, settings.OutputFolderPath + ".txt");
   }

   private static string Read(ExportSettings settings, params string[] path) {
      return File.ReadAllText(Path.Combine(settings.OutputFolderPath, Path.Combine(path)));
   }

   [Fact]
   public void APSTOpensOnlyWhileMAPIIsStarted() {
      AddSamplePST("started.pst");
      MAPIInit.Uninitialize();
      Assert.Throws<COMException>(() => new PSTSession("started.pst"));
      MAPIInit.Initialize("user", "");
      Assert.Single(new PSTSession("started.pst").MessageStores);
      MAPIInit.Uninitialize();
      Assert.Throws<COMException>(() => new PSTSession("started.pst"));
   }

   [Fact]
   public void APSTListsItsStoresFoldersAndAddressBookContainers() {
      PSTSession session = Open(Item(PR_DISPLAY_NAME, "Misc", PR_CONTAINER_CLASS, "IPF.Unknown"));
      MessageStore store = (MessageStore)Assert.Single(session.MessageStores);
      Assert.Equal("Personal Folders", store.StoreName);
      Assert.True(store.IsDefaultStore);
      MAPIFolder[] folders = store.GetFolders().Cast<MAPIFolder>().ToArray();
      // Folders come depth first: Projects follows its parent Inbox with a path joined to the
      // parent's, and the extra Misc folder comes last.
      Assert.Equal(new[] { "Inbox", Path.Combine("Inbox", "Projects"), "Contacts", "Calendar", "Misc" }, folders.Select(folder => folder.FullFolderPath));
      // An unknown container class such as IPF.Unknown maps to ContainerClass.None.
      Assert.Equal(new[] { ContainerClass.Note, ContainerClass.Note, ContainerClass.Contact, ContainerClass.Appointment, ContainerClass.None }, folders.Select(folder => folder.DefaultItemType));
      // Counts cover a folder's own items only: Inbox holds two mails, and the mail in Projects is
      // not counted in it.
      Assert.Equal(new[] { 2, 1, 2, 2, 0 }, folders.Select(folder => folder.ContentCount));
      Assert.Equal("Projects", folders[1].FolderName);
      Assert.Same(folders[0], folders[1].ParentFolder);
      Assert.Null(folders[0].ParentFolder);
      AddressBookContainer container = (AddressBookContainer)Assert.Single(new AddressBook(session).GetContainers());
      Assert.Equal("Directory", container.Name);
      Assert.Equal(2u, container.ContentCount);
   }

   [Fact]
   public void DisposingWhatWasOpenedFreesItsHandles() {
      PSTSession session = Open();
      int opened = MAPIObject.OpenHandles.Count;
      AddressBook addressBook = new AddressBook(session);
      Recorder recorder = new Recorder();
      ExportSettings settings = new ExportSettings { ExportPacking = ExportPackingType.kSeparateAssets, OutputFolderPath = Directory.CreateTempSubdirectory().FullName, ExportItems = ExportItems(session, addressBook) };
      new MailExportAgentFactory().GetMailExportAgent(settings).DoExport(recorder, recorder, recorder, null);
      Close(settings.ExportItems, addressBook, session);
      // The handle count is read after Open; once Close has run it stands two below that mark, and
      // the session lists no stores.
      Assert.Equal(opened - 2, MAPIObject.OpenHandles.Count);
      Assert.Null(session.MessageStores);
   }

   [Fact]
   public void TheFactoryPicksTheAgentOfThePacking() {
      MailExportAgentFactory factory = new MailExportAgentFactory();
      Assert.Equal("OutlookAssetsExportAgent", factory.GetMailExportAgent(new ExportSettings { ExportPacking = ExportPackingType.kSeparateAssets }).GetType().Name);
      Assert.Equal("MSEntourageArchiveExportAgent", factory.GetMailExportAgent(new ExportSettings { ExportPacking = ExportPackingType.kMSEntourageArchive }).GetType().Name);
      // Packing kCombinedAssets has no agent and gives null.
      Assert.Null(factory.GetMailExportAgent(new ExportSettings { ExportPacking = ExportPackingType.kCombinedAssets }));
   }

   [Fact]
   public void MailExportsAsEMLFilesInTheFolderHierarchyWithReadAndUnreadApart() {
      ExportSettings settings = new ExportSettings { PreserveFolderHierarchy = true, ReadUnreadSeparated = true };
      Recorder recorder = new Recorder();
      Assert.Equal(ExportResult.Completed, Export(settings, recorder));
      // Hello has flag 1 and lands in (Read); Lunch? with flag 0 lands in (Unread). Numbers follow
      // a mail's place in its folder, so Lunch? is Message 2 though it is alone in (Unread), and
      // Projects starts again at 1.
      Assert.Equal("From: Ann Lee\r\nDate: Tue, 01 Dec 2026 09:30:00 GMT\r\nSubject: Hello\r\n\r\nFrom now on, mail me here.\r\n", Read(settings, "Inbox", "(Read)", "Message 1.eml"));
      Assert.Contains("Subject: Lunch?", Read(settings, "Inbox", "(Unread)", "Message 2.eml"));
      Assert.Contains("Subject: Plan", Read(settings, "Inbox", "Projects", "(Read)", "Message 1.eml"));
      // Nine items: three mails, two Contacts entries, two events and the two Directory users; the
      // report gets one line for each.
      Assert.Equal("Overall : Items [ 9 / 9 ]", recorder.OverAllItemsLabel);
      Assert.Equal(100d, recorder.OverAllProgressValue);
      Assert.Equal(9, File.ReadAllLines(settings.OutputFolderPath + ".txt").Length);
   }

   [Fact]
   public void MailExportsAsMBOXFilesSplitAtTheMaximumSize() {
      MAPIObject big = Item(PR_DISPLAY_NAME, "Big", PR_CONTAINER_CLASS, "IPF.Note");
      big.Contents.Add(Mail("One", "Ann Lee", 1, new string('a', 600000)));
      big.Contents.Add(Mail("Two", "Ann Lee", 1, new string('b', 600000)));
      // Without PreserveFolderHierarchy each folder gets its own top-level directory, Projects
      // included. Each body is 600000 characters, so the two mails of Big together pass the 1 MB
      // limit and the second goes to Big 2.mbox.
      ExportSettings settings = new ExportSettings { ExportPacking = ExportPackingType.kMSEntourageArchive, MailFormat = MailFormatType.kExportFormatMBOX, MaxMBOXSizeInMB = 1 };
      Assert.Equal(ExportResult.Completed, Export(settings, new Recorder(), big));
      Assert.StartsWith("From - Tue, 01 Dec 2026 09:30:00 GMT\r\nFrom: Ann Lee\r\n", Read(settings, "Inbox", "Inbox.mbox"));
      // A body line starting with From is written as >From, and each mail opens with a From -
      // separator line.
      Assert.Contains("\r\n>From now on, mail me here.\r\n\r\nFrom - Tue, 01 Dec 2026 09:30:00 GMT\r\nFrom: Bob Stone", Read(settings, "Inbox", "Inbox.mbox"));
      Assert.Contains("Subject: Plan", Read(settings, "Projects", "Projects.mbox"));
      Assert.Contains("Subject: One", Read(settings, "Big", "Big.mbox"));
      Assert.Contains("Subject: Two", Read(settings, "Big", "Big 2.mbox"));
   }

   [Fact]
   public void ContactsMailUsersAndEventsMergeIntoOneFileOrGoOneFileEach() {
      ExportSettings merged = new ExportSettings { MergeContacts = true, MergeCalendarEvents = true, ForceUnicodeInVCF = true };
      Export(merged, new Recorder());
      // Merged, a folder's contact and its distribution list share one Contacts.vcf, and
      // ForceUnicodeInVCF adds CHARSET=UTF-8 to each FN; the Directory container gets a
      // Contacts.vcf of its own.
      Assert.Contains("FN;CHARSET=UTF-8:Ann Lee\r\nEMAIL:ann@example.com\r\nEND:VCARD\r\nBEGIN:VCARD\r\nVERSION:3.0\r\nFN;CHARSET=UTF-8:Team", Read(merged, "Contacts", "Contacts.vcf"));
      Assert.Contains("FN;CHARSET=UTF-8:Dana Moss\r\nEMAIL:dana@example.com", Read(merged, "Directory", "Contacts.vcf"));
      // Merged events are whole VCALENDAR blocks one after another in Calendar.ics, the only file
      // in that folder.
      Assert.Contains("SUMMARY:Review\r\nDTSTART:20261214T100000Z\r\nDTEND:20261214T110000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\nBEGIN:VCALENDAR", Read(merged, "Calendar", "Calendar.ics"));
      Assert.Single(Directory.GetFiles(Path.Combine(merged.OutputFolderPath, "Calendar")));
      ExportSettings apart = new ExportSettings();
      Export(apart, new Recorder());
      // Apart, contact numbers run on from Contacts into Directory (Ann 1, Team 2, Carl 3, Dana
      // 4), FN has no charset, and each event's UID and file number come from its place in
      // Calendar.
      Assert.Equal("BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Team\r\nEND:VCARD\r\n", Read(apart, "Contacts", "Contact 2.vcf"));
      Assert.Equal("BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Dana Moss\r\nEMAIL:dana@example.com\r\nEND:VCARD\r\n", Read(apart, "Directory", "Contact 4.vcf"));
      Assert.Equal("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:2\r\nSUMMARY:Party\r\nDTSTART:20261218T180000Z\r\nDTEND:20261218T220000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", Read(apart, "Calendar", "Event 2.ics"));
   }

   [Fact]
   public void CancelStopsTheExportAtItsNextItem() {
      ExportSettings settings = new ExportSettings();
      Recorder recorder = new Recorder { CancelAfterFirst = true };
      Assert.Equal(ExportResult.Canceled, Export(settings, recorder));
      // Five export items, four folders and one container: Begin is recorded once, then each item
      // reports Canceled.
      Assert.Equal(new[] { "Begin", "Canceled", "Canceled", "Canceled", "Canceled", "Canceled" }, recorder.Lines);
      // Only one file in the output tree gets written before the cancel takes hold; the report
      // sits outside that tree.
      Assert.Single(Directory.GetFiles(settings.OutputFolderPath, "*", SearchOption.AllDirectories));
   }

   [Fact]
   public void AFileThatCannotBeWrittenIsLoggedAndTheExportGoesOn() {
      ExportSettings settings = new ExportSettings { OutputFolderPath = Directory.CreateTempSubdirectory().FullName };
      Recorder recorder = new Recorder();
      // A plain file named Inbox blocks the Inbox folder, so its two mails fail and are logged as
      // their path followed by ': ' and the error, while the rest still export.
      File.WriteAllText(Path.Combine(settings.OutputFolderPath, "Inbox"), "");
      Assert.Equal(ExportResult.CompletedWithError, Export(settings, recorder));
      Assert.StartsWith(Path.Combine(settings.OutputFolderPath, "Inbox", "Message 1.eml") + ": ", recorder.Lines[1]);
      Assert.Equal(2, recorder.Lines.Count(line => line.Contains(": ")));
      // Without the hierarchy Projects goes to its own top-level folder, so the blocked Inbox does
      // not stop it.
      Assert.Contains("Subject: Plan", Read(settings, "Projects", "Message 1.eml"));
   }
}
