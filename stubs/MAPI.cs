// Stand-in for Windows MAPI and OLE (mapi32.dll, ole32.dll), which these machines lack. Its native types
// are empty; each pointer it hands out is a GC handle to one of its objects, freed by UlRelease or
// MAPIFreeBuffer. A caller puts a PST's contents into MAPIObject.PSTFiles and MAPIObject.AddressBook.
using System;
using System.Collections;
using System.Runtime.InteropServices;

public struct IMAPISession { }
public struct IMAPITable { }
public struct IAddrBook { }
public struct IMAPIContainer { }
public struct IMailUser { }
public struct IMAPIFolder { }
public struct IMessage { }
public struct IMsgStore { }
public struct IProfAdmin { }
public struct IMsgServiceAdmin { }
public struct _SBinary { }
public struct _MAPIUID { }
public struct HINSTANCE__ { }

namespace BraviVio {
   public class MAPIObject {
      public Hashtable Props = new Hashtable();

      public ArrayList Children = new ArrayList();

      public ArrayList Contents = new ArrayList();

      public static Hashtable PSTFiles = new Hashtable();

      public static MAPIObject AddressBook = new MAPIObject();

      public static ArrayList OpenHandles = new ArrayList();
   }

   internal static unsafe partial class NativeMethods {
      private const int MAPI_E_NOT_INITIALIZED = unchecked((int)0x80040605);

      private static bool initialized;

      private static Hashtable profiles = new Hashtable();

      private static void* Handle(object target) {
         IntPtr handle = GCHandle.ToIntPtr(GCHandle.Alloc(target));
         MAPIObject.OpenHandles.Add(handle);
         return (void*)handle;
      }

      private static object Target(void* handle) {
         return GCHandle.FromIntPtr((IntPtr)handle).Target;
      }

      private static object Prop(MAPIObject item, uint propTag) {
         int unread = 0;
         if (propTag == 0x0FFF0102) {
            return (IntPtr)NativeMethods.Handle(item);
         }
         if (propTag == 0x36020003) {
            return item.Contents.Count;
         }
         if (propTag != 0x36030003) {
            return item.Props[propTag];
         }
         foreach (MAPIObject content in item.Contents) {
            if (!(content.Props[0x0E070003u] is int flags && (flags & 1) == 1)) {
               unread = unread + 1;
            }
         }
         return unread;
      }

      internal static int MAPIInitialize(void* init) {
         NativeMethods.initialized = true;
         return 0;
      }

      internal static void MAPIUninitialize() {
         NativeMethods.initialized = false;
      }

      /// <summary>
      /// Starts nothing and returns 0, unlike ole32, which initializes the COM library on the
      /// calling thread.
      /// </summary>
      internal static int OleInitialize(void* reserved) {
         return 0;
      }

      /// <summary>
      /// Empty body here, unlike ole32, which closes the COM library on the calling thread.
      /// </summary>
      internal static void OleUninitialize() {
      }

      internal static uint UlRelease(void* unknown) {
         if (unknown != null) {
            MAPIObject.OpenHandles.Remove((IntPtr)unknown);
            GCHandle.FromIntPtr((IntPtr)unknown).Free();
         }
         return 0;
      }

      /// <summary>
      /// Frees a GC handle through UlRelease rather than memory from MAPIAllocateBuffer, as the
      /// real call does.
      /// </summary>
      internal static void MAPIFreeBuffer(void* buffer) {
         NativeMethods.UlRelease(buffer);
      }

      internal static int MAPIAdminProfiles(uint flags, IProfAdmin** profAdmin) {
         if (!NativeMethods.initialized) {
            return MAPI_E_NOT_INITIALIZED;
         }
         *profAdmin = (IProfAdmin*)NativeMethods.Handle(NativeMethods.profiles);
         return 0;
      }

      internal static int CreateProfile(IProfAdmin* profAdmin, sbyte* profileName) {
         ((Hashtable)NativeMethods.Target(profAdmin))[new string(profileName)] = new MAPIObject();
         return 0;
      }

      internal static int AdminServices(IProfAdmin* profAdmin, sbyte* profileName, IMsgServiceAdmin** serviceAdmin) {
         *serviceAdmin = (IMsgServiceAdmin*)NativeMethods.Handle(((Hashtable)NativeMethods.Target(profAdmin))[new string(profileName)]);
         return 0;
      }

      internal static int CreateMsgService(IMsgServiceAdmin* serviceAdmin, string serviceName, _MAPIUID** serviceUID) {
         MAPIObject service = new MAPIObject();
         ((MAPIObject)NativeMethods.Target(serviceAdmin)).Contents.Add(service);
         *serviceUID = (_MAPIUID*)NativeMethods.Handle(service);
         return 0;
      }

      internal static int ConfigureMsgService(IMsgServiceAdmin* serviceAdmin, _MAPIUID* serviceUID, uint propTag, object value) {
         ((MAPIObject)NativeMethods.Target(serviceUID)).Props[propTag] = value;
         return 0;
      }

      /// <summary>
      /// Password, flags and uiParam are ignored; a store path not yet in PSTFiles just gets a new
      /// empty store.
      /// </summary>
      internal static int MAPILogonEx(uint uiParam, char* profileName, char* password, uint flags, IMAPISession** session) {
         MAPIObject stores = new MAPIObject();
         if (!NativeMethods.initialized) {
            return MAPI_E_NOT_INITIALIZED;
         }
         foreach (MAPIObject service in ((MAPIObject)NativeMethods.profiles[new string(profileName)]).Contents) {
            string path = (string)service.Props[0x6700001Fu];
            if (MAPIObject.PSTFiles[path] == null) {
               MAPIObject.PSTFiles[path] = new MAPIObject();
            }
            stores.Contents.Add(MAPIObject.PSTFiles[path]);
         }
         *session = (IMAPISession*)NativeMethods.Handle(stores);
         return 0;
      }

      internal static int GetMsgStoresTable(IMAPISession* session, IMAPITable** table) {
         *table = (IMAPITable*)NativeMethods.Handle(((MAPIObject)NativeMethods.Target(session)).Contents);
         return 0;
      }

      internal static int OpenAddressBook(IMAPISession* session, IAddrBook** addrBook) {
         *addrBook = (IAddrBook*)NativeMethods.Handle(MAPIObject.AddressBook);
         return 0;
      }

      internal static int OpenMsgStore(IMAPISession* session, _SBinary* entryId, IMsgStore** store) {
         *store = (IMsgStore*)NativeMethods.Handle(NativeMethods.Target(entryId));
         return 0;
      }

      internal static int OpenEntry(void* container, _SBinary* entryId, void** opened) {
         *opened = NativeMethods.Handle(NativeMethods.Target(entryId == null ? container : entryId));
         return 0;
      }

      internal static int GetHierarchyTable(void* container, IMAPITable** table) {
         *table = (IMAPITable*)NativeMethods.Handle(((MAPIObject)NativeMethods.Target(container)).Children);
         return 0;
      }

      internal static int GetContentsTable(void* container, IMAPITable** table) {
         *table = (IMAPITable*)NativeMethods.Handle(((MAPIObject)NativeMethods.Target(container)).Contents);
         return 0;
      }

      internal static int HrQueryAllRows(IMAPITable* table, uint[] columns, out object[][] rows) {
         ArrayList items = (ArrayList)NativeMethods.Target(table);
         rows = new object[items.Count][];
         for (int row = 0; row < items.Count; row = row + 1) {
            rows[row] = new object[columns.Length];
            for (int column = 0; column < columns.Length; column = column + 1) {
               rows[row][column] = NativeMethods.Prop((MAPIObject)items[row], columns[column]);
            }
         }
         return 0;
      }

      internal static int HrGetOneProp(void* item, uint propTag, out object value) {
         value = NativeMethods.Prop((MAPIObject)NativeMethods.Target(item), propTag);
         return value == null ? unchecked((int)0x8004010F) : 0;
      }
   }
}
