// The example: puts a small PST into the MAPI stand-in (stubs/), exports it with the library and prints
// the result and each file written. Usage: dotnet run --project example -- <output folder> [eml|mbox]
using System;
using System.Collections.Generic;
using System.IO;

namespace BraviVio.Example {
   /// <summary>
   /// Wraps a folder so it can go into ExportSettings.ExportItems; Close tells it apart from
   /// ContainerItem by this type.
   /// </summary>
   public record FolderItem(MAPIFolder Folder) : IExportItemMAPIFolder;

   /// <summary>
   /// Wraps an address-book container the same way; Close treats every export item that is not a
   /// FolderItem as one of these.
   /// </summary>
   public record ContainerItem(AddressBookContainer ABContainer) : IExportItemABContainer;

   /// <summary>
   /// Serves Main as presenter, item handler and logger at once: only the folder label, progress
   /// messages and log lines reach the console, the other setters drop their values and status
   /// changes are ignored.
   /// </summary>
   public class ConsoleReporter : IProgressPresenter, IExportItemHandler, ILogger {
      /// <summary>
      /// The agent's cancel handle is thrown away, so a console run has no way to cancel through
      /// it.
      /// </summary>
      public ICancelable Cancelable { set { } }
      public double CurrentProgressValue { set { } }
      public string CurrentProgressLabel { set { } }
      public double OverAllProgressValue { set { } }
      public string OverAllFoldersLabel { set { Console.WriteLine(value); } }
      public string OverAllItemsLabel { set { } }
      public string ProgressMessage { set { Console.WriteLine(value); } }

      public void NotifyStatusChanged(ExportStatus newStatus, IExportItem forThis) {
      }

      public void WriteLog(string logString) {
         Console.WriteLine(logString);
      }
   }

   public static class Program {
      public const uint PR_DISPLAY_NAME = 0x3001001F, PR_SUBJECT = 0x0037001F, PR_SENDER_NAME = 0x0C1A001F, PR_CLIENT_SUBMIT_TIME = 0x00390040, PR_MESSAGE_FLAGS = 0x0E070003, PR_MESSAGE_CLASS = 0x001A001F, PR_BODY = 0x1000001F, PR_CONTAINER_CLASS = 0x3613001F, PR_EMAIL_ADDRESS = 0x3003001F, PR_DEFAULT_STORE = 0x3400000B, PR_START_DATE = 0x00600040, PR_END_DATE = 0x00610040;

      // A MAPI object with the given properties, in pairs of tag and value.
      public static MAPIObject Item(params object[] props) {
         MAPIObject item = new MAPIObject();
         // Walks the arguments two at a time; a repeated tag keeps the later value, and an odd
         // count throws IndexOutOfRangeException when it reads the missing last value.
         for (int index = 0; index < props.Length; index = index + 2) {
            item.Props[props[index]] = props[index + 1];
         }
         return item;
      }

      public static MAPIObject Mail(string subject, string sender, int flags, string body) {
         return Program.Item(PR_MESSAGE_CLASS, "IPM.Note", PR_SUBJECT, subject, PR_SENDER_NAME, sender, PR_CLIENT_SUBMIT_TIME, new DateTime(2026, 12, 1, 9, 30, 0), PR_MESSAGE_FLAGS, flags, PR_BODY, body);
      }

      /// <summary>
      /// Builds a store holding Inbox (with Projects under it), Contacts and Calendar, plus an
      /// address book with one Directory container, and returns the store so callers can add more
      /// top-level folders.
      /// </summary>
      public static MAPIObject AddSamplePST(string path) {
         MAPIObject inbox = Program.Item(PR_DISPLAY_NAME, "Inbox", PR_CONTAINER_CLASS, "IPF.Note");
         MAPIObject projects = Program.Item(PR_DISPLAY_NAME, "Projects", PR_CONTAINER_CLASS, "IPF.Note");
         MAPIObject contacts = Program.Item(PR_DISPLAY_NAME, "Contacts", PR_CONTAINER_CLASS, "IPF.Contact");
         MAPIObject calendar = Program.Item(PR_DISPLAY_NAME, "Calendar", PR_CONTAINER_CLASS, "IPF.Appointment");
         MAPIObject store = Program.Item(PR_DISPLAY_NAME, "Personal Folders", PR_DEFAULT_STORE, true);
         MAPIObject directory = Program.Item(PR_DISPLAY_NAME, "Directory");
         inbox.Contents.Add(Program.Mail("Hello", "Ann Lee", 1, "From now on, mail me here."));
         inbox.Contents.Add(Program.Mail("Lunch?", "Bob Stone", 0, "Noon at the usual place."));
         inbox.Children.Add(projects);
         projects.Contents.Add(Program.Mail("Plan", "Ann Lee", 1, "The plan is attached."));
         contacts.Contents.Add(Program.Item(PR_MESSAGE_CLASS, "IPM.Contact", PR_SUBJECT, "Ann Lee", PR_EMAIL_ADDRESS, "ann@example.com"));
         contacts.Contents.Add(Program.Item(PR_MESSAGE_CLASS, "IPM.DistList", PR_SUBJECT, "Team"));
         calendar.Contents.Add(Program.Item(PR_MESSAGE_CLASS, "IPM.Appointment", PR_SUBJECT, "Review", PR_START_DATE, new DateTime(2026, 12, 14, 10, 0, 0), PR_END_DATE, new DateTime(2026, 12, 14, 11, 0, 0)));
         calendar.Contents.Add(Program.Item(PR_MESSAGE_CLASS, "IPM.Appointment", PR_SUBJECT, "Party", PR_START_DATE, new DateTime(2026, 12, 18, 18, 0, 0), PR_END_DATE, new DateTime(2026, 12, 18, 22, 0, 0)));
         store.Children.AddRange(new MAPIObject[] { inbox, contacts, calendar });
         directory.Contents.Add(Program.Item(PR_DISPLAY_NAME, "Carl Diaz", PR_EMAIL_ADDRESS, "carl@example.com"));
         directory.Contents.Add(Program.Item(PR_DISPLAY_NAME, "Dana Moss", PR_EMAIL_ADDRESS, "dana@example.com"));
         MAPIObject.PSTFiles[path] = store;
         // Replaces the whole address book, so after each call Directory is its only container.
         MAPIObject.AddressBook = Program.Item();
         MAPIObject.AddressBook.Children.Add(directory);
         return store;
      }

      /// <summary>
      /// Lists the folders of every store first and the address-book containers after them, each
      /// wrapped in its record.
      /// </summary>
      public static List<IExportItem> ExportItems(PSTSession session, AddressBook addressBook) {
         List<IExportItem> items = new List<IExportItem>();
         foreach (MessageStore store in session.MessageStores) {
            foreach (MAPIFolder folder in store.GetFolders()) {
               items.Add(new FolderItem(folder));
            }
         }
         foreach (AddressBookContainer container in addressBook.GetContainers()) {
            items.Add(new ContainerItem(container));
         }
         return items;
      }

      public static int Main(string[] args) {
         // Without an output folder the run prints usage and exits with 1.
         if (args.Length < 1) {
            Console.WriteLine("Usage: dotnet run --project example -- <output folder> [eml|mbox]");
            return 1;
         }
         // Must be the same path the PSTSession below opens.
         Program.AddSamplePST("Sample.pst");
         MAPIInit.Initialize(Environment.UserName, "");
         PSTSession session = new PSTSession("Sample.pst");
         AddressBook addressBook = new AddressBook(session);
         ExportSettings settings = new ExportSettings();
         settings.OutputFolderPath = args[0];
         // Only a second argument equal to mbox, case included, picks MBOX; eml, any other word or
         // no second argument gives EML.
         settings.MailFormat = args.Length > 1 && args[1] == "mbox" ? MailFormatType.kExportFormatMBOX : MailFormatType.kExportFormatEML;
         settings.ExportPacking = ExportPackingType.kSeparateAssets;
         settings.ExportItems = Program.ExportItems(session, addressBook);
         settings.PreserveFolderHierarchy = true;
         Directory.CreateDirectory(args[0]);
         ConsoleReporter reporter = new ConsoleReporter();
         IExportAgent agent = new MailExportAgentFactory().GetMailExportAgent(settings);
         // The reporter fills all three roles; the report goes into the output folder as
         // report.txt and the export result is printed.
         Console.WriteLine(agent.DoExport(reporter, reporter, reporter, Path.Combine(args[0], "report.txt")));
         // Tear-down runs agent first, then items, address book and session, and stops MAPI last,
         // after everything opened through it is released.
         agent.Dispose();
         Program.Close(settings.ExportItems, addressBook, session);
         MAPIInit.Uninitialize();
         return 0;
      }

      /// <summary>
      /// Disposes the folder or container inside each item; an export item of any other type fails
      /// the cast with InvalidCastException.
      /// </summary>
      public static void Close(ICollection<IExportItem> items, AddressBook addressBook, PSTSession session) {
         foreach (IExportItem item in items) {
            ((IDisposable)(item is FolderItem ? ((FolderItem)item).Folder : ((ContainerItem)item).ABContainer)).Dispose();
         }
         addressBook.Dispose();
         // Stores are released before the session itself is disposed; afterwards MessageStores
         // reads null.
         session.ReleaseStores();
         session.Dispose();
      }
   }
}
