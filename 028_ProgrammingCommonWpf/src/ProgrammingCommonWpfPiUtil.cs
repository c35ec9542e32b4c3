/*
 * Gives each programming interface in a list a picture chosen by its interface type, and for NFC
 * readers by their numeric reader type. The bitmaps are loaded from pack URIs in the CommonWpf
 * assembly's resources. The single method walks the list in order and hands each interface its
 * image through SetPic, passing null when no case matches.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using RentaVik.ProgrammingCommon;
using RentaVik.CommonWpf;

namespace ProgrammingCommonWpf
{
    public static class ProgrammingCommonWpfPiUtil
    {
        /// <summary>
        /// Changes the given interfaces in place and only reads the list itself; a null list makes
        /// the foreach throw.
        /// </summary>
        public static void UpdatePiImages( List<ProgrammingInterfaceBase> PIs )
        {
            foreach( ProgrammingInterfaceBase PI in PIs )
            {
                // Reset for each interface so that an unmatched type gets null rather than the
                // previous interface's picture.
                BitmapImage Image = null;
                switch( PI.Type )
                {
                    case ProgrammingInterfaceType.Dali:
                        // A CalvarixProgrammerDali gets the same PrgMul2 picture used for Multi
                        // interfaces, and any other Dali interface gets Pi_Magic.
                        if( PI is CalvarixProgrammerDali )
                        {
                            Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/PrgMul2.png" );
                        }
                        else
                        {
                            Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_Magic.png" );
                        }
                        break;
                    case ProgrammingInterfaceType.Nfc:
                        // Nfc entries must be NfcSelretecInterface objects, because the as-cast
                        // gives null otherwise and reading ReaderType then throws
                        // NullReferenceException. Several reader-type values share one picture,
                        // and an unlisted value leaves Image null.
                        switch( ( PI as NfcSelretecInterface ).ReaderType )
                        {
                            case 45:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_LR.png" );
                                break;
                            case 61:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_PRH.png" );
                                break;
                            case 77:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_MR.png" );
                                break;
                            case 86:
                            case 65622:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/PI_CPR.png" );
                                break;
                            case 142:
                            case 398:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_ECCOsmart.png" );
                                break;
                            case 654:
                                Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_ECCOsmart2D.png" );
                                break;
                        }
                        break;
                    case ProgrammingInterfaceType.Otp:
                        Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/Pi_OTP.png" );
                        break;
                    case ProgrammingInterfaceType.Multi:
                        Image = CommonWpfUtils.LoadImageFile( "pack://application:,,,/CommonWpf;component/Resources/PrgMul2.png" );
                        break;
                }
                // Called for every interface, so those whose type matched no case receive null.
                PI.SetPic( Image );
            }
        }
    }
}
