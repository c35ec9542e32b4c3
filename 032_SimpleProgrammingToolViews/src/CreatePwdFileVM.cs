/*
 * Holds the inputs of the password-file dialog as bindable properties: four password bytes for
 * master mode, a 32-bit key for the other mode, and the flag that picks between them. Each setter
 * stores its value and raises PropertyChanged with the property's name. PasswordUint combines
 * whichever input the flag selects into the number that gets saved. The constructor publishes the
 * object through a static field, so the dialog's code-behind can read it without holding a
 * reference.
 */
using System;
using System.ComponentModel;

namespace SimpleProgrammingTool.Views
{
    public class CreatePwdFileVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Set by the constructor, so it points at the most recently created instance and is null
        /// until one is constructed.
        /// </summary>
        public static CreatePwdFileVM instance;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(String name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private byte _MskPassword0;
        public byte MskPassword0
        {
            get { return _MskPassword0; }
            set
            {
                _MskPassword0 = value;
                OnPropertyChanged("MskPassword0");
            }

        }

        private byte _MskPassword1;
        public byte MskPassword1
        {
            get { return _MskPassword1; }
            set
            {
                _MskPassword1 = value;
                OnPropertyChanged("MskPassword1");
            }

        }

        private byte _MskPassword2;
        public byte MskPassword2
        {
            get { return _MskPassword2; }
            set
            {
                _MskPassword2 = value;
                OnPropertyChanged("MskPassword2");
            }

        }

        private byte _MskPassword3;
        public byte MskPassword3
        {
            get { return _MskPassword3; }
            set
            {
                _MskPassword3 = value;
                OnPropertyChanged("MskPassword3");
            }

        }

        private uint _OemKey;
        public uint OemKey
        {
            get { return _OemKey; }
            set
            {
                _OemKey = value;
                OnPropertyChanged("OemKey");
            }

        }

        private bool _IsMasterKey;
        public bool IsMasterKey
        {
            get { return _IsMasterKey; }
            set
            {
                _IsMasterKey = value;
                OnPropertyChanged("IsMasterKey");
            }

        }

        /// <summary>
        /// Read-only and raises no notification of its own, so it is recomputed from the current
        /// inputs on each read.
        /// </summary>
        public uint PasswordUint {
            get
            {
                if (IsMasterKey)
                {
                    // Addition binds tighter than the shift, so each step adds the next byte to
                    // the running total and then shifts the result left one byte, leaving
                    // MskPassword3 as the high byte. For example, bytes 0x12, 0x34, 0x56 and 0x78
                    // for 3 down to 0 give 0x12345678.
                    return (((((uint)0) + MskPassword3 << 8) + MskPassword2 << 8) + MskPassword1 << 8) + MskPassword0;
                }
                else
                {
                    return OemKey;
                }

            }
        }

        public CreatePwdFileVM()
        {
            instance = this;

            // Master mode is the default on creation.
            this.IsMasterKey = true;
        }

    }
}
