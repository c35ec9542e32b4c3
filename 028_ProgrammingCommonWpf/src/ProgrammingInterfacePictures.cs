using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using RentaVik.ProgrammingCommon;

namespace ProgrammingCommonWpf
{
    /// <summary>
    /// The picture of each programming interface. It stays on the WPF side: the interface classes
    /// (RentaVik.ProgrammingCommon) know nothing of WPF.
    /// </summary>
    public static class ProgrammingInterfacePictures
    {
        private static readonly ConditionalWeakTable<ProgrammingInterfaceBase, BitmapImage> Pictures = new ConditionalWeakTable<ProgrammingInterfaceBase, BitmapImage>();

        public static void SetPic(this ProgrammingInterfaceBase pi, BitmapImage pic)
        {
            Pictures.AddOrUpdate(pi, pic);
        }
    }
}
