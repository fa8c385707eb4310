/*
 * Exposes, through COM, a lookup from a string identifier type to an integer device type.
 */
using System.Runtime.InteropServices;

namespace WelmeRen {
   [GuidAttribute("B59426DC-9605-3F16-9AFF-DAD824512FBF")]
   public interface IOidToDeviceType
   {
      int GetDeviceType(string uidType);
   }
}
