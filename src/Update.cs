/*
 * Base class for updates in which every step defaults to doing nothing, so a subclass overrides
 * only the steps it needs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommonLib;

namespace Update2VersionBase
{
    public abstract class Update : IUpdate
    {
        public string Version
        {
            get
            {
                // The concrete class name is the version, which Migrate compares with the versions
                // of stored records.
                return this.GetType().Name;
            }
        }
        public virtual IEnumerable<Type> GetDBTypes4Update()
        {
            return new Type[] { };
        }

        public virtual IEnumerable<string> GetDBCommands4Update() 
        {
            return new string[] { };
        }

        /// <summary>
        /// Nothing here clears the buffer, so reusing an instance keeps appending to earlier notes.
        /// </summary>
        protected readonly StringBuilder comments = new StringBuilder();
        
        protected Update()
        {
         
        }
        public virtual void FreeStyleUpdate() { }

        private int _updatetype;

        public int UpdateType
        {
            get
            {
                return _updatetype;
            }
            set
            {
                _updatetype = value;
            }
        }
        public StringBuilder Comments
        {
            get { return comments; }
        }
    }
  

    
}
