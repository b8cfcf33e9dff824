/*
 * Opens a file through Extended MAPI under a temporary profile, walks its stores, folder tree and
 * address book, and exports the items as text files. PSTSession builds the profile and opens each
 * store as a MessageStore. MessageStore.GetFolders opens the folder tree into a flat list, and
 * MAPIFolder.GetMessages and AddressBookContainer.GetMailUsers open one native object per table
 * row. OutlookAssetsExportAgent.DoExport, picked by MailExportAgentFactory from
 * ExportSettings.ExportPacking, writes each record as .eml, .mbox, .vcf or .ics text and then
 * disposes it. The wrappers release the native pointers they hold in ReleaseResources, and
 * MAPIInit.Initialize starts MAPI and OLE, which Uninitialize stops.
 */
namespace BraviVio {
    using System;
    using System.Runtime.InteropServices;

   public class MAPIInit {
      public uint ulVersion;

      public uint ulFlags;

      /// <summary>
      /// Copies both strings into unmanaged ANSI buffers, passes them to NativeMethods.Initialize
      /// as sbyte pointers, then frees them with FreeHGlobal. The buffers are gone once the call
      /// returns, so the native side must not keep the pointers.
      /// </summary>
      public unsafe static void Initialize(string userName, string regKey) {
         IntPtr userNamePtr = Marshal.StringToHGlobalAnsi(userName);
         IntPtr regKeyPtr = Marshal.StringToHGlobalAnsi(regKey);
         NativeMethods.Initialize((sbyte*)userNamePtr.ToPointer(), (sbyte*)regKeyPtr.ToPointer());
         Marshal.FreeHGlobal(userNamePtr);
         Marshal.FreeHGlobal(regKeyPtr);
      }

      /// <summary>
      /// Stops OLE first and MAPI second, the reverse of the start order in
      /// NativeMethods.Initialize.
      /// </summary>
      public static void Uninitialize() {
         NativeMethods.OleUninitialize();
         NativeMethods.MAPIUninitialize();
      }

      public static bool IsLogModeDll() {
         return false;
      }

      public MAPIInit() {
         this.ulVersion = 0;
         this.ulFlags = 0;
      }

      public bool _logModeDll;
   }
}
namespace BraviVio {
    using System;
    using System.Runtime.InteropServices;

   internal static partial class NativeMethods {
      /// <summary>
      /// Starts MAPI, then OLE; MAPIInit.Uninitialize stops them in the reverse order.
      /// </summary>
      internal static unsafe void Initialize(sbyte* userName, sbyte* regKey) {
         // ThrowExceptionForHR throws only for a failing HRESULT. If MAPIInitialize fails,
         // OleInitialize is never reached.
         Marshal.ThrowExceptionForHR(NativeMethods.MAPIInitialize(null));
         Marshal.ThrowExceptionForHR(NativeMethods.OleInitialize(null));
      }

      /// <summary>
      /// Lets unsafe code free the buffers that PSTSession got from StringToHGlobalAnsi and
      /// StringToHGlobalUni.
      /// </summary>
      internal static unsafe void FreeHGlobal(void* buffer) {
         Marshal.FreeHGlobal((IntPtr)buffer);
      }

      /// <summary>
      /// The item class named by a class string such as "IPM.Note.SMIME" under prefix "IPM": Note.
      /// </summary>
      internal static T ItemClass<T>(object className, string prefix, T none) where T : struct {
         T itemClass;
         // Concatenating with "" turns a null column into "" and anything else into its ToString
         // text. A missing value then splits into one part and falls back to none.
         string[] parts = ("" + className).Split('.');
         // With "IPF.Appointment" and prefix "IPF", parts[1] is "Appointment" and
         // ContainerClass.Appointment comes back. "IPF" alone, or "IPM.Note" checked against
         // "IPF", gives none. TryParse is case-sensitive here and also accepts digit strings, so
         // "IPM.4" maps to the member whose value is 4.
         return parts.Length > 1 && parts[0] == prefix && Enum.TryParse<T>(parts[1], out itemClass) ? itemClass : none;
      }
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using System.ComponentModel;

   public partial class MessageStore : IDisposable
   {
      /// <summary>
      /// Opened by PSTSession through OpenMsgStore. GetFolders opens the root and every folder
      /// through it, and ReleaseResources releases it.
      /// </summary>
      internal unsafe IMsgStore* pIMessageStore;

      /// <summary>
      /// Comes from a row of the session's stores table. ReleaseResources frees it with
      /// MAPIFreeBuffer, so the store owns it.
      /// </summary>
      internal unsafe _SBinary* pEntryId;

      public StoreProviderTypes StoreProvider
      {
         get
         {
            return this._storeProvider;
         }
      }

      public bool IsDefaultStore
      {
         get
         {
            return this._isDefaultStore;
         }
      }

      /// <summary>
      /// Starts with null pointers and the Unknown provider. PSTSession fills the fields after
      /// construction.
      /// </summary>
      public unsafe MessageStore() {
         this.pEntryId = null;
         this.pIMessageStore = null;
         this.StoreName = "";
         this._storeProvider = StoreProviderTypes.Unknown;
         this._isDefaultStore = false;
      }

      /// <summary>
      /// Only the disposing path releases native resources. Dispose(false) does nothing.
      /// </summary>
      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Releases the store interface and frees the entry id, then nulls both so a later call does
      /// not pass the released pointers again. The folders returned by GetFolders hold their own
      /// pointers and are not touched here.
      /// </summary>
      internal unsafe void ReleaseResources() {
         NativeMethods.UlRelease(this.pIMessageStore);
         NativeMethods.MAPIFreeBuffer(this.pEntryId);
         this.pIMessageStore = null;
         this.pEntryId = null;
      }

      /// <summary>
      /// OpenEntry with a null entry id opens the store's root folder, and AddFolders walks down
      /// from it. The root is released after the walk because each listed folder keeps its own
      /// opened pointer. The root itself is not added to the list.
      /// </summary>
      public unsafe ArrayList GetFolders() {
         void* root;
         ArrayList folders = new ArrayList();
         Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(this.pIMessageStore, null, &root));
         this.AddFolders(root, null, folders);
         NativeMethods.UlRelease(root);
         return folders;
      }

      private unsafe void AddFolders(void* container, MAPIFolder parentFolder, ArrayList folders) {
         IMAPITable* table;
         object[][] rows;
         Marshal.ThrowExceptionForHR(NativeMethods.GetHierarchyTable(container, &table));
         // The indices read below follow this tag order. Column 0 is the entry-id pointer, 1 the
         // folder name, 2 and 3 the content and unread counts, and 4 the container class string.
         Marshal.ThrowExceptionForHR(NativeMethods.HrQueryAllRows(table, new uint[] { 0x0FFF0102, 0x3001001F, 0x36020003, 0x36030003, 0x3613001F }, out rows));
         // The table is released as soon as the query returns, because the rows are now held in
         // managed arrays. The entry-id pointers in those rows are handed on to the folders.
         NativeMethods.UlRelease(table);
         foreach (object[] row in rows) {
            void* opened;
            MAPIFolder folder = new MAPIFolder();
            // The folder takes over this pointer and frees it in MAPIFolder.ReleaseResources.
            folder._pEntryId = (_SBinary*)(IntPtr)row[0];
            Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(this.pIMessageStore, folder._pEntryId, &opened));
            folder._pIMAPIFolder = (IMAPIFolder*)opened;
            folder.OwnerStore = this;
            folder.ParentFolder = parentFolder;
            folder.FolderName = (string)row[1];
            // A top-level folder "Top" keeps "Top". Its child "Inbox" gets Path.Combine("Top",
            // "Inbox"), which is "Top\Inbox" on Windows.
            folder.FullFolderPath = parentFolder == null ? folder.FolderName : Path.Combine(parentFolder.FullFolderPath, folder.FolderName);
            folder.ContentCount = (int)row[2];
            folder.ContentUnreadCount = (uint)(int)row[3];
            // The class string is parsed under prefix "IPF". Anything that does not match becomes
            // ContainerClass.None.
            folder.m_DefaultItemType = NativeMethods.ItemClass<ContainerClass>(row[4], "IPF", ContainerClass.None);
            folder._isValidFolder = true;
            folders.Add(folder);
            // The recursion uses this folder's opened pointer as the container. Each folder is
            // added before its own subfolders, giving a depth-first preorder list.
            this.AddFolders(opened, folder, folders);
         }
      }

      public string StoreName;

      public Session OwnerSession;

      internal StoreProviderTypes _storeProvider;

      internal bool _isDefaultStore;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public class Session
   {
      /// <summary>
      /// Only records the debug flag and nulls the pointers. PSTSession fills them in.
      /// </summary>
      public unsafe Session(bool debug) {
         this._debug = debug;
         this.m_lpMAPISession = null;
         this.m_lpMessageStoreTable = null;
         this.m_lpAddrBook = null;
         this._storesList = null;
      }

      /// <summary>
      /// Disposes the stores in list order and then drops the list. The loop re-reads
      /// _storesList.Count on every pass.
      /// </summary>
      public void ReleaseStores() {
         int index;
         ArrayList stores = this._storesList;
         if (stores != null) {
            index = 0;
            if (0 < stores.Count) {
               do {
                  ((MessageStore)this._storesList[index]).Dispose();
                  index = index + 1;
               } while (index < this._storesList.Count);
            }
         }
         this._storesList = null;
      }

      /// <summary>
      /// Null before a subclass fills it and again after ReleaseStores.
      /// </summary>
      public ArrayList MessageStores
      {
         get
         {
            return this._storesList;
         }
      }

      internal bool _debug;

      internal unsafe IMAPISession* m_lpMAPISession;

      internal unsafe IMAPITable* m_lpMessageStoreTable;

      internal unsafe IAddrBook* m_lpAddrBook;

      internal ArrayList _storesList;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public partial class AddressBook : IDisposable
   {
      /// <summary>
      /// Opens the session's address book first, then its root container through a null entry id.
      /// If the second call throws, the book pointer has already been stored.
      /// </summary>
      public unsafe AddressBook(Session session) {
         IAddrBook* addrBook;
         void* root;
         this.OwnerSession = session;
         this.thisMAPISessionP = session.m_lpMAPISession;
         Marshal.ThrowExceptionForHR(NativeMethods.OpenAddressBook(session.m_lpMAPISession, &addrBook));
         this.thisAdrBookP = addrBook;
         Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(addrBook, null, &root));
         this.thisRootContainerP = (IMAPIContainer*)root;
      }

      /// <summary>
      /// Lists only the root's direct child containers and does not recurse, unlike
      /// MessageStore.AddFolders. The three columns are read as entry id, name and content count.
      /// </summary>
      public unsafe ArrayList GetContainers() {
         IMAPITable* table;
         object[][] rows;
         ArrayList containers = new ArrayList();
         Marshal.ThrowExceptionForHR(NativeMethods.GetHierarchyTable(this.thisRootContainerP, &table));
         Marshal.ThrowExceptionForHR(NativeMethods.HrQueryAllRows(table, new uint[] { 0x0FFF0102, 0x3001001F, 0x36020003 }, out rows));
         NativeMethods.UlRelease(table);
         foreach (object[] row in rows) {
            void* opened;
            AddressBookContainer container = new AddressBookContainer();
            // The container takes over this entry-id pointer and frees it in its own
            // ReleaseResources.
            container.thisEntryIDP = (_SBinary*)(IntPtr)row[0];
            Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(this.thisAdrBookP, container.thisEntryIDP, &opened));
            container.thisContainerP = (IMAPIContainer*)opened;
            // The book pointer is shared, not owned. AddressBookContainer.ReleaseResources leaves
            // it alone, and AddressBook.ReleaseResources releases it.
            container.thisOwnerAdrBookP = this.thisAdrBookP;
            container.Name = (string)row[1];
            container.ContentCount = (uint)(int)row[2];
            containers.Add(container);
         }
         return containers;
      }

      internal unsafe void ReleaseResources() {
         // The root container is released before the book it was opened from.
         NativeMethods.UlRelease(this.thisRootContainerP);
         NativeMethods.UlRelease(this.thisAdrBookP);
         this.thisRootContainerP = null;
         this.thisAdrBookP = null;
      }

      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      public string AddressBookName;

      public Session OwnerSession;

      private bool thisInvalid;

      internal unsafe IMAPISession* thisMAPISessionP;

      internal unsafe IAddrBook* thisAdrBookP;

      internal unsafe IMAPIContainer* thisRootContainerP;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public partial class AddressBookContainer : IDisposable
   {
      /// <summary>
      /// Positions in the tag array of GetMailUsers. kColumnCount equals the number of tags, so
      /// reordering the tags means changing these values too.
      /// </summary>
      private enum ColumnIndex {
         kColumnCount = 3,
         kAdrType = 2,
         kDisplayName = 1,
         kEntryId = 0
      }

      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Releases the cached contents table and the container, frees the entry id, then nulls all
      /// three.
      /// </summary>
      internal unsafe void ReleaseResources() {
         NativeMethods.UlRelease(this.thisContentsTableP);
         NativeMethods.UlRelease(this.thisContainerP);
         NativeMethods.MAPIFreeBuffer(this.thisEntryIDP);
         this.thisContentsTableP = null;
         this.thisContainerP = null;
         this.thisEntryIDP = null;
      }

      /// <summary>
      /// The contents table is opened on the first call and cached. Later calls query the same
      /// table again, and ReleaseResources releases it.
      /// </summary>
      internal unsafe ArrayList GetMailUsers() {
         IMAPITable* table;
         object[][] rows;
         ArrayList mailUsers = new ArrayList();
         if (this.thisContentsTableP == null) {
            Marshal.ThrowExceptionForHR(NativeMethods.GetContentsTable(this.thisContainerP, &table));
            this.thisContentsTableP = table;
         }
         Marshal.ThrowExceptionForHR(NativeMethods.HrQueryAllRows(this.thisContentsTableP, new uint[] { 0x0FFF0102, 0x3001001F, 0x3002001F }, out rows));
         foreach (object[] row in rows) {
            void* opened;
            _SBinary* entryId = (_SBinary*)(IntPtr)row[(int)ColumnIndex.kEntryId];
            Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(this.thisContainerP, entryId, &opened));
            // The MailUser takes both the opened interface and the row's entry-id pointer and
            // frees them when disposed. DoExport disposes each one after writing it.
            MailUser mailUser = new MailUser((IMailUser*)opened, entryId);
            mailUser.DisplayName = (string)row[(int)ColumnIndex.kDisplayName];
            mailUsers.Add(mailUser);
         }
         return mailUsers;
      }

      public string Name;

      public uint ContentCount;

      internal bool thisInvalid;

      internal unsafe _SBinary* thisEntryIDP;

      internal unsafe IMAPIContainer* thisContainerP;

      internal unsafe IMAPITable* thisContentsTableP;

      internal unsafe IAddrBook* thisOwnerAdrBookP;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public class FileUtilities {
      public FileUtilities() {
      }
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   internal partial class MailUser : IDisposable
   {
      /// <summary>
      /// Stores the pointers as given, and this object's ReleaseResources releases them.
      /// </summary>
      internal unsafe MailUser(IMailUser* pMailUser, _SBinary* pEntryId) {
         this._pIMailUser = pMailUser;
         this._pEntryId = pEntryId;
      }

      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      internal unsafe void ReleaseResources() {
         NativeMethods.UlRelease(this._pIMailUser);
         NativeMethods.MAPIFreeBuffer(this._pEntryId);
         this._pIMailUser = null;
         this._pEntryId = null;
      }

      public string DisplayName;

      internal unsafe IMailUser* _pIMailUser;

      internal unsafe _SBinary* _pEntryId;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public partial class MAPIFolder : IDisposable
   {
      /// <summary>
      /// Indices into the seven-tag array in GetMessages, in the same order. kLastIndx equals the
      /// tag count.
      /// </summary>
      private enum ColumnIndex {
         kLastIndx = 7,
         kMsgSizeIndx = 6,
         kMsgClassIndx = 5,
         kMsgFlagsIndx = 4,
         kSubjectIndx = 3,
         kSentTimeIndx = 2,
         kSenderNameIndx = 1,
         kEntryIdIndx = 0
      }

      public ContainerClass DefaultItemType
      {
         get
         {
            return this.m_DefaultItemType;
         }
      }

      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      internal unsafe void ReleaseResources() {
         NativeMethods.UlRelease(this._pContentsTable);
         NativeMethods.UlRelease(this._pIMAPIFolder);
         NativeMethods.MAPIFreeBuffer(this._pEntryId);
         this._pContentsTable = null;
         this._pIMAPIFolder = null;
         this._pEntryId = null;
      }

      /// <summary>
      /// Caches the contents table the same way AddressBookContainer.GetMailUsers does. It then
      /// opens every row's message through this folder and copies the row's columns into a new
      /// Message.
      /// </summary>
      internal unsafe ArrayList GetMessages() {
         IMAPITable* table;
         object[][] rows;
         ArrayList messages = new ArrayList();
         if (this._pContentsTable == null) {
            Marshal.ThrowExceptionForHR(NativeMethods.GetContentsTable(this._pIMAPIFolder, &table));
            this._pContentsTable = table;
         }
         Marshal.ThrowExceptionForHR(NativeMethods.HrQueryAllRows(this._pContentsTable, new uint[] { 0x0FFF0102, 0x0C1A001F, 0x00390040, 0x0037001F, 0x0E070003, 0x001A001F, 0x0E080003 }, out rows));
         foreach (object[] row in rows) {
            void* opened;
            Message message = new Message();
            message._pEntryId = (_SBinary*)(IntPtr)row[(int)ColumnIndex.kEntryIdIndx];
            Marshal.ThrowExceptionForHR(NativeMethods.OpenEntry(this._pIMAPIFolder, message._pEntryId, &opened));
            message._pIMessage = (IMessage*)opened;
            message._senderName = (string)row[(int)ColumnIndex.kSenderNameIndx];
            // A null sent time becomes "". Otherwise the value is formatted with the "r" (RFC1123)
            // pattern.
            message._sentOn = row[(int)ColumnIndex.kSentTimeIndx] == null ? "" : ((DateTime)row[(int)ColumnIndex.kSentTimeIndx]).ToString("r");
            message._subject = (string)row[(int)ColumnIndex.kSubjectIndx];
            // The pattern match fails for a null or non-int value, so such a message counts as
            // unread. Otherwise bit 0 of the flags decides the read state.
            message._read = row[(int)ColumnIndex.kMsgFlagsIndx] is int flags && (flags & 1) == 1;
            // Parsed under prefix "IPM". A missing or unmatched class string gives
            // MessageClass.None, which DoExport writes as mail.
            message._messageClass = NativeMethods.ItemClass<MessageClass>(row[(int)ColumnIndex.kMsgClassIndx], "IPM", MessageClass.None);
            // Convert.ToUInt32 returns 0 for a null column and throws OverflowException for a
            // negative int.
            message._messageSize = Convert.ToUInt32(row[(int)ColumnIndex.kMsgSizeIndx]);
            // Relies on OwnerStore, which AddFolders sets on every folder it creates.
            message.OwnerSession = this.OwnerStore.OwnerSession;
            messages.Add(message);
         }
         return messages;
      }

      public int ContentCount;

      public string FolderName;

      public string FullFolderPath;

      public MessageStore OwnerStore;

      public MAPIFolder ParentFolder;

      internal unsafe IMAPIFolder* _pIMAPIFolder;

      internal unsafe IMAPITable* _pContentsTable;

      internal unsafe _SBinary* _pEntryId;

      internal uint ContentUnreadCount;

      internal ContainerClass m_DefaultItemType;

      internal bool _isValidFolder;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   internal partial class Message : IDisposable
   {
      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.ReleaseResources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      internal unsafe void ReleaseResources() {
         NativeMethods.UlRelease(this._pIMessage);
         NativeMethods.MAPIFreeBuffer(this._pEntryId);
         this._pIMessage = null;
         this._pEntryId = null;
      }

      internal unsafe IMessage* _pIMessage;

      internal unsafe _SBinary* _pEntryId;

      public string _senderName;

      /// <summary>
      /// Already formatted text: either "" or the RFC1123 form of the sent time.
      /// </summary>
      public string _sentOn;

      public string _subject;

      public bool _read;

      /// <summary>
      /// Holds a MessageClass set by GetMessages. DoExport unboxes it back to MessageClass, which
      /// throws if another enum type is stored here.
      /// </summary>
      public Enum _messageClass;

      public uint _messageSize;

      public Session OwnerSession;
   }
}
namespace BraviVio {
    using System;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;
    using System.Collections;

   public class Profile : IDisposable
   {
      private static int MaxSessionUID = 0;

      /// <summary>
      /// Private, so instances can only be created from inside this class.
      /// </summary>
      private Profile(string profileName, bool isDefault) {
         this._profileName = profileName;
         this._isDefaultProfile = isDefault;
      }

      public bool IsDefault
      {
         get
         {
            return this._isDefaultProfile;
         }
      }

      public string ProfileName
      {
         get
         {
            return this._profileName;
         }
      }

      protected virtual void Dispose(bool isDisposing) {
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      private string _profileName;

      private bool _isDefaultProfile;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public partial class PSTSession : Session, IDisposable
   {
      private static int MaxSessionUID = 0;

      /// <summary>
      /// Creates a temporary profile, adds a message service to it, configures the service with the
      /// file path and logs on with that profile. It then reads the stores table and opens every
      /// store as a MessageStore. Any failing HRESULT throws part way through, and the pointers
      /// obtained by then stay in fields.
      /// </summary>
      public unsafe PSTSession(string pstFilePath) : base(false) {
         IProfAdmin* profAdmin;
         IMsgServiceAdmin* serviceAdmin;
         _MAPIUID* serviceUID;
         IMAPISession* session;
         IMAPITable* storesTable;
         object[][] rows;
         PSTSession.MaxSessionUID = PSTSession.MaxSessionUID + 1;
         this.thisSessionUID = PSTSession.MaxSessionUID;
         this.thisPSTFilePath = pstFilePath;
         // The static counter makes each instance's profile name distinct within the process. The
         // first session uses "PSTSession1", the second "PSTSession2".
         string profileName = "PSTSession" + this.thisSessionUID.ToString();
         // An ANSI copy of the name goes to the profile-admin calls and a wide copy to
         // MAPILogonEx. DeAllocate_temp_Resources frees both.
         this.thisTempProfileNameA = (sbyte*)Marshal.StringToHGlobalAnsi(profileName).ToPointer();
         this.thisTempProfileNameW = (char*)Marshal.StringToHGlobalUni(profileName).ToPointer();
         Marshal.ThrowExceptionForHR(NativeMethods.MAPIAdminProfiles(0, &profAdmin));
         this.thisIProfAdminP = profAdmin;
         Marshal.ThrowExceptionForHR(NativeMethods.CreateProfile(profAdmin, this.thisTempProfileNameA));
         Marshal.ThrowExceptionForHR(NativeMethods.AdminServices(profAdmin, this.thisTempProfileNameA, &serviceAdmin));
         this.thisIMsgServiceAdminP = serviceAdmin;
         Marshal.ThrowExceptionForHR(NativeMethods.CreateMsgService(serviceAdmin, "MSUPST MS", &serviceUID));
         this.thisMSUIDP = serviceUID;
         Marshal.ThrowExceptionForHR(NativeMethods.ConfigureMsgService(serviceAdmin, serviceUID, 0x6700001F, pstFilePath));
         // The flags combine to 32 | 16 | 2 | 32768 = 32818.
         Marshal.ThrowExceptionForHR(NativeMethods.MAPILogonEx(0, this.thisTempProfileNameW, null, (uint)(SessionLogonFlags.kMAPI_EXTENDED | SessionLogonFlags.kMAPI_EXPLICIT_PROFILE | SessionLogonFlags.kMAPI_NEW_SESSION | SessionLogonFlags.kMAPI_NO_MAIL), &session));
         this.m_lpMAPISession = session;
         Marshal.ThrowExceptionForHR(NativeMethods.GetMsgStoresTable(session, &storesTable));
         this.m_lpMessageStoreTable = storesTable;
         // Three columns are read as entry id, display name, and a value compared with a boxed
         // true.
         Marshal.ThrowExceptionForHR(NativeMethods.HrQueryAllRows(storesTable, new uint[] { 0x0FFF0102, 0x3001001F, 0x3400000B }, out rows));
         this._storesList = new ArrayList();
         foreach (object[] row in rows) {
            IMsgStore* store;
            MessageStore messageStore = new MessageStore();
            messageStore.pEntryId = (_SBinary*)(IntPtr)row[0];
            Marshal.ThrowExceptionForHR(NativeMethods.OpenMsgStore(session, messageStore.pEntryId, &store));
            messageStore.pIMessageStore = store;
            messageStore.StoreName = (string)row[1];
            // Every store opened here is labelled PST, whatever the row says.
            messageStore._storeProvider = StoreProviderTypes.PST;
            // true.Equals is false for null or any non-bool value, so only a boxed true marks the
            // default store.
            messageStore._isDefaultStore = true.Equals(row[2]);
            messageStore.OwnerSession = this;
            this._storesList.Add(messageStore);
         }
      }

      public string PSTFilePath
      {
         get
         {
            return this.thisPSTFilePath;
         }
      }

      /// <summary>
      /// Each buffer is checked for null and nulled after freeing, so repeated calls are no-ops.
      /// </summary>
      private unsafe void DeAllocate_temp_Resources() {
         if (this.thisTempProfileNameA != null) {
            NativeMethods.FreeHGlobal(this.thisTempProfileNameA);
            this.thisTempProfileNameA = null;
         }
         if (this.thisTempProfileNameW != null) {
            NativeMethods.FreeHGlobal(this.thisTempProfileNameW);
            this.thisTempProfileNameW = null;
         }
      }

      protected virtual void Dispose(bool isDisposing) {
         if (!isDisposing) {
            return;
         }
         this.DeAllocate_temp_Resources();
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      private unsafe IProfAdmin* thisIProfAdminP;

      private unsafe IMsgServiceAdmin* thisIMsgServiceAdminP;

      private unsafe _MAPIUID* thisMSUIDP;

      private int thisSessionUID;

      private string thisPSTFilePath;

      private unsafe char* thisTempProfileNameW;

      private unsafe sbyte* thisTempProfileNameA;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

   public class ExportSettings
   {
      /// <summary>
      /// Base directory for every file DoExport writes.
      /// </summary>
      public string OutputFolderPath;

      /// <summary>
      /// Compared with MailFormatType.kExportFormatMBOX through Equals, which needs that exact
      /// boxed enum. Any other value writes one .eml file per message.
      /// </summary>
      public Enum MailFormat;

      /// <summary>
      /// Unboxed to ExportPackingType by MailExportAgentFactory.
      /// </summary>
      public Enum ExportPacking;

      /// <summary>
      /// Every item must be an IExportItemMAPIFolder or an IExportItemABContainer. Otherwise
      /// DoExport's cast throws InvalidCastException.
      /// </summary>
      public ICollection<IExportItem> ExportItems;

      /// <summary>
      /// Puts messages in a "(Read)" or "(Unread)" subfolder for EML, or appends that text to the
      /// mbox file name.
      /// </summary>
      public bool ReadUnreadSeparated;

      public bool PreserveFolderHierarchy;

      public bool MergeContacts;

      public bool MergeCalendarEvents;

      public bool ExportEML;

      public bool WriteBEContacts;

      /// <summary>
      /// Zero or less disables splitting, so all messages go into one .mbox file per folder and
      /// read state.
      /// </summary>
      public int MaxMBOXSizeInMB;

      public bool ForceUnicodeInVCF;

      public string CompromisedFileName;

      public ExportSettings() {
      }
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   internal partial class OutlookAssetsExportAgent : IExportAgent
   {
      public OutlookAssetsExportAgent(ExportSettings exportSettings) {
         this._exportSettings = exportSettings;
      }

      /// <summary>
      /// First totals the content counts for progress, then exports the items one by one. A cancel
      /// skips the items and records that follow, but still disposes every record already
      /// enumerated and notifies each item. File errors are logged and the export continues; other
      /// exceptions propagate.
      /// </summary>
      public virtual unsafe ExportResult DoExport(IProgressPresenter progressPresenter, IExportItemHandler exportItemHandler, ILogger logger, string fullConversionReportPath) {
         ExportSettings settings = this._exportSettings;
         ExportResult result = ExportResult.Completed;
         int itemIndex = 0;
         // Hands the agent to the presenter so it can call Cancel.
         progressPresenter.Cancelable = this;
         foreach (IExportItem exportItem in settings.ExportItems) {
            // Uses the folder's or container's stored content count, not the number of rows
            // actually read later, so the overall percentage can end above or below 100.
            this._totalItemsToExport = this._totalItemsToExport + (exportItem is IExportItemMAPIFolder folderItem ? (uint)folderItem.Folder.ContentCount : ((IExportItemABContainer)exportItem).ABContainer.ContentCount);
         }
         // When a report path is given, the writer records one "name -> path" line per exported
         // record.
         this._extendedLogWriter = fullConversionReportPath != null ? new StreamWriter(fullConversionReportPath) : null;
         foreach (IExportItem exportItem in settings.ExportItems) {
            itemIndex = itemIndex + 1;
            if (!this._canceled) {
               progressPresenter.OverAllFoldersLabel = "Overall : Folders [ " + itemIndex.ToString() + " / " + settings.ExportItems.Count.ToString() + " ]";
               exportItemHandler.NotifyStatusChanged(ExportStatus.Begin, exportItem);
               MAPIFolder folder = exportItem is IExportItemMAPIFolder folderItem ? folderItem.Folder : null;
               AddressBookContainer container = folder == null ? ((IExportItemABContainer)exportItem).ABContainer : null;
               // With OutputFolderPath "Out" and folder path "Top\Inbox", hierarchy preservation
               // gives "Out\Top\Inbox" and otherwise "Out\Inbox". Address-book containers use
               // their Name.
               string folderPath = Path.Combine(settings.OutputFolderPath, folder == null ? container.Name : settings.PreserveFolderHierarchy ? folder.FullFolderPath : folder.FolderName);
               int contentCount = folder != null ? folder.ContentCount : (int)container.ContentCount;
               int recordIndex = 0;
               // Each record is disposed after its text is written, or right away after a cancel,
               // which frees its native message or mail-user pointers.
               foreach (IDisposable record in folder != null ? folder.GetMessages() : container.GetMailUsers()) {
                  if (!this._canceled) {
                     string path;
                     string text;
                     bool append;
                     object value;
                     Message message = record as Message;
                     // Mail users carry no class, so they are exported as contacts.
                     MessageClass messageClass = message != null ? (MessageClass)message._messageClass : MessageClass.Contact;
                     void* source = message != null ? (void*)message._pIMessage : ((MailUser)record)._pIMailUser;
                     string name = message != null ? message._subject : ((MailUser)record).DisplayName;
                     recordIndex = recordIndex + 1;
                     if (messageClass == MessageClass.Contact || messageClass == MessageClass.DistList) {
                        NativeMethods.HrGetOneProp(source, 0x3003001F, out value);
                        // With no email property the EMAIL line is left out. For a name "Ann" the
                        // text is "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ann\r\nEND:VCARD\r\n".
                        text = "BEGIN:VCARD\r\nVERSION:3.0\r\nFN" + (settings.ForceUnicodeInVCF ? ";CHARSET=UTF-8:" : ":") + name + (value != null ? "\r\nEMAIL:" + value : "") + "\r\nEND:VCARD\r\n";
                        append = settings.MergeContacts;
                        // The counter is agent-wide and only grows when files are separate. Three
                        // unmerged contacts become Contact 1.vcf, 2 and 3, and numbering continues
                        // in the next folder.
                        this._contactSuffix = this._contactSuffix + (append ? 0u : 1u);
                        path = Path.Combine(folderPath, append ? "Contacts.vcf" : "Contact " + this._contactSuffix.ToString() + ".vcf");
                     } else if (messageClass == MessageClass.Appointment) {
                        // Increases for every appointment, so UIDs are distinct within one export
                        // run of this agent.
                        this._refUID = this._refUID + 1;
                        text = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:" + this._refUID.ToString() + "\r\nSUMMARY:" + name;
                        NativeMethods.HrGetOneProp(source, 0x00600040, out value);
                        // Writes the value with literal T and Z around the date and time digits,
                        // without converting the time zone first.
                        text = text + "\r\nDTSTART:" + ((DateTime)value).ToString("yyyyMMdd'T'HHmmss'Z'");
                        NativeMethods.HrGetOneProp(source, 0x00610040, out value);
                        text = text + "\r\nDTEND:" + ((DateTime)value).ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
                        append = settings.MergeCalendarEvents;
                        this._calendarSuffix = this._calendarSuffix + (append ? 0u : 1u);
                        path = Path.Combine(folderPath, append ? "Calendar.ics" : "Event " + this._calendarSuffix.ToString() + ".ics");
                     } else {
                        NativeMethods.HrGetOneProp(source, 0x1000001F, out value);
                        // The message is non-null on this branch, because mail users always take
                        // the contact branch.
                        text = "From: " + message._senderName + "\r\nDate: " + message._sentOn + "\r\nSubject: " + name + "\r\n\r\n" + value + "\r\n";
                        string readState = settings.ReadUnreadSeparated ? (message._read ? "(Read)" : "(Unread)") : "";
                        append = MailFormatType.kExportFormatMBOX.Equals(settings.MailFormat);
                        // recordIndex restarts at 1 for each export item, and WriteAllText
                        // overwrites any file already at that path. An empty readState is skipped
                        // by Path.Combine.
                        path = Path.Combine(folderPath, readState, "Message " + recordIndex.ToString() + ".eml");
                        if (append) {
                           int part = 1;
                           // The folder is non-null here because messages only come from folders.
                           // Trim drops the trailing space when readState is "", so "Inbox "
                           // becomes "Inbox".
                           string mboxPath = Path.Combine(folderPath, (folder.FolderName + " " + readState).Trim());
                           // Adds a "From - " separator line and prefixes ">" to lines beginning
                           // "From " after a newline, so they are not read as separators. The
                           // leading "From: " header has a colon and is left unchanged.
                           text = "From - " + message._sentOn + "\r\n" + text.Replace("\nFrom ", "\n>From ") + "\r\n";
                           path = mboxPath + ".mbox";
                           // With a limit of 10, the cap is 10485760 bytes. If "Inbox.mbox" holds
                           // 10485000 bytes and the text is 1000 bytes, the sum is over the cap,
                           // so "Inbox 2.mbox" is tried next, and so on until a file is missing or
                           // has room.
                           while (settings.MaxMBOXSizeInMB > 0 && File.Exists(path) && new FileInfo(path).Length + System.Text.Encoding.UTF8.GetByteCount(text) > settings.MaxMBOXSizeInMB * 1048576L) {
                              part = part + 1;
                              path = mboxPath + " " + part.ToString() + ".mbox";
                           }
                        }
                     }
                     try {
                        // Creates the subfolder path first, since AppendAllText and WriteAllText
                        // do not create directories.
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        if (append) {
                           File.AppendAllText(path, text);
                        } else {
                           File.WriteAllText(path, text);
                        }
                        this._numberOfItemsExported = this._numberOfItemsExported + 1;
                        progressPresenter.ProgressMessage = "Exported " + path;
                        this.UpdateProgressPresenter(progressPresenter, recordIndex, contentCount);
                        if (this._extendedLogWriter != null) {
                           this._extendedLogWriter.WriteLine(name + " -> " + path);
                        }
                     } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
                        logger.WriteLog(path + ": " + exception.Message);
                        result = ExportResult.CompletedWithError;
                     }
                  }
                  record.Dispose();
               }
            }
            // Sent for every item, including ones skipped after a cancel, which get Canceled.
            exportItemHandler.NotifyStatusChanged(this._canceled ? ExportStatus.Canceled : ExportStatus.Complete, exportItem);
         }
         if (this._extendedLogWriter != null) {
            this._extendedLogWriter.Close();
         }
         // Canceled takes precedence over CompletedWithError.
         return this._canceled ? ExportResult.Canceled : result;
      }

      protected void UpdateProgressPresenter(IProgressPresenter progressPresenter, int currentFolderCount, int sourceContentCount) {
         progressPresenter.OverAllItemsLabel = "Overall : Items [ " + this._numberOfItemsExported.ToString() + " / " + this._totalItemsToExport.ToString() + " ]";
         // Both ratios are computed in double, so a zero denominator yields infinity or NaN rather
         // than throwing. For 3 of 12 records, CurrentProgressValue is 25.
         progressPresenter.CurrentProgressValue = (double)currentFolderCount / sourceContentCount * 100d;
         progressPresenter.OverAllProgressValue = (double)this._numberOfItemsExported / this._totalItemsToExport * 100d;
      }

      public virtual void Cancel() {
         // DoExport checks this flag before each item and each record, so the current record still
         // finishes.
         this._canceled = true;
      }

      protected virtual void Dispose(bool isDisposing) {
      }

      public void Dispose() {
         this.Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected int _lastStoreSuffix;

      protected int _lastPSTSuffix;

      protected uint _totalItemsToExport;

      protected uint _numberOfItemsExported;

      /// <summary>
      /// Volatile so the export loop sees a Cancel made from another thread.
      /// </summary>
      protected volatile bool _canceled;

      protected ExportSettings _exportSettings;

      protected uint _contactSuffix;

      protected uint _calendarSuffix;

      protected unsafe HINSTANCE__* _hInstance;

      protected uint _refUID;

      protected string _demoMessage;

      protected string _fileStreamFailMessage;

      protected StreamWriter _extendedLogWriter;
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Runtime.ExceptionServices;

   /// <summary>
   /// Runs the same export as its base class.
   /// </summary>
   internal class MSEntourageArchiveExportAgent : OutlookAssetsExportAgent
   {
      public MSEntourageArchiveExportAgent(ExportSettings exportSettings) : base(exportSettings) {
      }

      public override ExportResult DoExport(IProgressPresenter progressPresenter, IExportItemHandler exportItemHandler, ILogger logger, string fullConversionReportPath) {
         return base.DoExport(progressPresenter, exportItemHandler, logger, fullConversionReportPath);
      }

      [HandleProcessCorruptedStateExceptions]
      protected override void Dispose(bool isDisposing) {
         base.Dispose(isDisposing);
      }
   }
}
namespace BraviVio {
    using System;
    using System.Collections;

   public class MailExportAgentFactory
   {
      /// <summary>
      /// kSeparateAssets and kMSEntourageArchive each get an agent, and kCombinedAssets or any
      /// other value returns null. A null or differently typed packing value makes the unboxing
      /// cast throw.
      /// </summary>
      public IExportAgent GetMailExportAgent(ExportSettings expSettingsRef) {
         IExportAgent agent = null;
         Enum packing = expSettingsRef.ExportPacking;
         if ((ExportPackingType)packing == ExportPackingType.kSeparateAssets) {
            agent = new OutlookAssetsExportAgent(expSettingsRef);
         } else if ((ExportPackingType)packing == ExportPackingType.kMSEntourageArchive) {
            agent = new MSEntourageArchiveExportAgent(expSettingsRef);
         }
         return agent;
      }

      public MailExportAgentFactory() {
      }
   }
}
namespace BraviVio {
   /// <summary>
   /// Member names must match the second part of a folder's "IPF." class string for ItemClass to
   /// pick them. None is the fallback.
   /// </summary>
   public enum ContainerClass : int
   {
      Appointment = 1,
      Contact = 2,
      Journal = 3,
      None = 7,
      Note = 4,
      StickyNote = 5,
      Store = 0,
      Task = 6,
   }
}
namespace BraviVio {
   /// <summary>
   /// Only the first two members are mapped to an agent by the factory.
   /// </summary>
   public enum ExportPackingType : int
   {
      kCombinedAssets = 2,
      kMSEntourageArchive = 0,
      kSeparateAssets = 1,
   }
}
namespace BraviVio {
   public enum ExportResult : int
   {
      Canceled = 1,
      Completed = 0,
      CompletedWithError = 3,
      Failed = 2,
   }
}
namespace BraviVio {
   public enum ExportStatus : int
   {
      Begin = 1,
      Canceled = 3,
      Complete = 2,
      Pending = 0,
   }
}
namespace BraviVio {
   public interface ICancelable
   {
      void Cancel();
   }
}
namespace BraviVio {
    using System;
    using System.IO;
    using System.Collections;
    using System.Runtime.InteropServices;

   public interface IExportAgent : ICancelable, IDisposable
   {
      ExportResult DoExport(IProgressPresenter progressPresenter, IExportItemHandler exportItemHandler, ILogger logger, string fullConversionReportPath);
   }
}
namespace BraviVio {
   public interface IExportItem
   {
   }
}
namespace BraviVio {
   public interface IExportItemABContainer : IExportItem
   {
      AddressBookContainer ABContainer { get; }
   }
}
namespace BraviVio {
   public interface IExportItemHandler
   {
      void NotifyStatusChanged(ExportStatus newStatus, IExportItem forThis);
   }
}
namespace BraviVio {
   public interface IExportItemMAPIFolder : IExportItem
   {
      MAPIFolder Folder { get; }
   }
}
namespace BraviVio {
   public interface ILogger
   {
      void WriteLog(string logString);
   }
}
namespace BraviVio {
   /// <summary>
   /// Write-only sinks that DoExport updates as files are written.
   /// </summary>
   public interface IProgressPresenter
   {
      ICancelable Cancelable { set; }
      double CurrentProgressValue { set; }
      string CurrentProgressLabel { set; }
      double OverAllProgressValue { set; }
      string OverAllFoldersLabel { set; }
      string OverAllItemsLabel { set; }
      string ProgressMessage { set; }
   }
}
namespace BraviVio {
   /// <summary>
   /// Only kExportFormatMBOX changes behaviour in DoExport.
   /// </summary>
   public enum MailFormatType : int
   {
      kExportFormatEML = 0,
      kExportFormatMBOX = 1,
   }
}
namespace BraviVio {
   /// <summary>
   /// Member names must match the second part of an "IPM." message class. Values differ from
   /// ContainerClass for the same names, so don't convert between the two by number.
   /// </summary>
   public enum MessageClass : int
   {
      Appointment = 0,
      Contact = 1,
      DistList = 2,
      Journal = 3,
      None = 7,
      Note = 4,
      StickyNote = 5,
      Task = 6,
   }
}
namespace BraviVio {
    using System;

   [Flags]
   public enum SessionLogoffFlags : int
   {
      kMAPI_LOGIFF_SHARED = 1,
      kMAPI_LOGOFF_UI = 2,
   }
}
namespace BraviVio {
    using System;

   /// <summary>
   /// Combined with bitwise OR, as in PSTSession's logon call.
   /// </summary>
   [Flags]
   public enum SessionLogonFlags : int
   {
      kMAPI_ALLOW_OTHERS = 8,
      kMAPI_EXPLICIT_PROFILE = 16,
      kMAPI_EXTENDED = 32,
      kMAPI_FORCE_DOWNLOAD = 4096,
      kMAPI_LOGON_UI = 1,
      kMAPI_NEW_SESSION = 2,
      kMAPI_NO_MAIL = 32768,
      kMAPI_PASSWORD_UI = 131072,
      kMAPI_SERVICE_UI_ALWAYS = 8192,
      kMAPI_TIMEOUT_SHORT = 1048576,
   }
}
namespace BraviVio {
   public enum SpecialFolderType : int
   {
      DeletedItems = 4,
      Draft = 3,
      Inbox = 1,
      None = 0,
      Outbox = 2,
   }
}
namespace BraviVio {
   public enum StoreProviderTypes : int
   {
      Delegate = 3,
      Exchange = 1,
      LocalStore = 5,
      PersistStore = 6,
      PST = 0,
      PublicFolder = 2,
      Unknown = 7,
      Xport = 4,
   }
}
