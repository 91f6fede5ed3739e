/*
 * Supplies the run's folder and file paths under the application's base directory. Input and the
 * annotator template must already exist, and their getters throw otherwise; Log, Output and
 * Processed_files are created on demand. Each getter rebuilds and rechecks its path on every read.
 */
using System;
using System.IO;

namespace TalsaVo
{
    sealed class clsSettings
    {
        #region Singleton

        static clsSettings instance = null;
        private clsSettings()
        {
        }

        public static clsSettings Instance
        {
            get
            {
                if (instance == null)
                {
                    // On first access every path is read once, so a missing Input folder or
                    // template throws here even when the caller asked for another property.
                    // Because instance is set first, later reads skip this block.
                    instance = new clsSettings();
                    _Input = instance.Input;
                    _Template = instance.Template;
                    _Log = instance.Log;
                    _Output = instance.Output;
                    _ProcessFile = instance.ProcessFile;
                }
                return instance;
            }
        }

        #endregion;

        #region App Path

        private string AppPath
        {
            get
            {
                // The paths below are appended straight onto this value, so they rely on
                // BaseDirectory ending in a directory separator.
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        #endregion

        /// <summary>
        /// These static fields only hold the last computed path; callers always receive the value
        /// the getter has just computed.
        /// </summary>
        private static string _Input;
        internal string Input
        {
            get 
            {
                _Input = AppPath + "Input";
                if (!Directory.Exists(_Input))
                {
                    throw new Exception("Input folder is not available.");
                }
                return _Input;
            }
        }

        private static string _Template;
        internal string Template
        {
            get
            {
                _Template = AppPath + "Annotator_Template.csv";
                if (!File.Exists(_Template))
                {
                    throw new Exception("Template file (\"Annotator_Template.csv\") is not available.");
                }
                return _Template;
            }
        }

        private static string _Log;
        internal string Log
        {
            get
            {
                _Log = AppPath + "Log";
                if (!Directory.Exists(_Log))
                {
                    Directory.CreateDirectory(_Log);
                }
                return _Log;
            }
        }

        private static string _Output;
        internal string Output
        {
            get
            {
                _Output = AppPath + "Output";
                if (!Directory.Exists(_Output))
                {
                    Directory.CreateDirectory(_Output);
                }
                return _Output;
            }
        }

        private static string _ProcessFile;
        internal string ProcessFile
        {
            get
            {
                _ProcessFile = AppPath + "Processed_files";
                if (!Directory.Exists(_ProcessFile))
                {
                    Directory.CreateDirectory(_ProcessFile);
                }
                return _ProcessFile;
            }
        }


    }
}
