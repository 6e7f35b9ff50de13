// Stand-in for the CSLA framework fork that Acesso.Library is built on (not served by NuGet):
// only the members that the library calls, written from its calls.
using System;
using System.Data.SqlClient;
using System.Security.Principal;
using System.Threading;
using Csla.Data;
using Csla.Validation;

namespace Csla
{
    internal interface IFetchedObject
    {
        void MarkFetched();
    }

    [Serializable]
    public abstract class BusinessBase<T> : IFetchedObject where T : BusinessBase<T>
    {
        private readonly ValidationRules _validationRules;
        private bool _deleted;

        protected BusinessBase()
        {
            _validationRules = new ValidationRules(this);
            AddBusinessRules();
        }

        protected ValidationRules ValidationRules
        {
            get { return _validationRules; }
        }

        public bool IsNew { get; private set; } = true;

        public bool IsDirty { get; private set; } = true;

        public bool IsValid
        {
            get { return _validationRules.BrokenRules.Count == 0; }
        }

        public BrokenRulesCollection BrokenRulesCollection
        {
            get { return _validationRules.BrokenRules; }
        }

        /// <summary>Whether the last ReadData found a row.</summary>
        public bool HasData { get; private set; }

        protected virtual void AddBusinessRules()
        {
        }

        protected abstract object GetIdValue();

        protected bool ReadData(SafeDataReader dr)
        {
            HasData = dr.Read();
            return HasData;
        }

        /// <summary>
        /// This stub raises no PropertyChanged event, unlike CSLA, whose PropertyHasChanged also
        /// notifies bound controls.
        /// </summary>
        protected void PropertyHasChanged(string propertyName)
        {
            IsDirty = true;
            _validationRules.CheckRules(propertyName);
        }

        protected void MarkOld()
        {
            IsNew = false;
            IsDirty = false;
        }

        protected void MarkNew()
        {
            IsNew = true;
            IsDirty = true;
            _deleted = false;
        }

        void IFetchedObject.MarkFetched()
        {
            MarkOld();
        }

        public void Delete()
        {
            _deleted = true;
            IsDirty = true;
        }

        /// <summary>
        /// This stub does nothing here, unlike CSLA, where ApplyEdit commits the changes made since
        /// BeginEdit.
        /// </summary>
        public void ApplyEdit()
        {
        }

        /// <summary>
        /// This stub saves whether or not the object is valid or dirty, unlike CSLA, whose Save
        /// throws a ValidationException for an invalid object and returns the object unsaved when
        /// it is not dirty.
        /// </summary>
        public virtual T Save()
        {
            if (_deleted)
            {
                DataPortal_DeleteSelf();
                MarkNew();
                return (T)this;
            }
            if (IsNew)
                DataPortal_Insert();
            else
                DataPortal_Update();
            MarkOld();
            return (T)this;
        }

        protected virtual void DataPortal_Create()
        {
        }

        protected virtual void DataPortal_Insert()
        {
            throw new NotSupportedException("DataPortal_Insert");
        }

        protected virtual void DataPortal_Update()
        {
            throw new NotSupportedException("DataPortal_Update");
        }

        protected virtual void DataPortal_DeleteSelf()
        {
            throw new NotSupportedException("DataPortal_DeleteSelf");
        }
    }

    [Serializable]
    public abstract class CommandBase
    {
        protected virtual void DataPortal_Execute()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RunLocalAttribute : Attribute
    {
    }

    public static class ApplicationContext
    {
        /// <summary>The current principal; an anonymous one with no roles when none is set.</summary>
        public static IPrincipal User
        {
            get { return Thread.CurrentPrincipal ?? new GenericPrincipal(new GenericIdentity(string.Empty), new string[0]); }
            set { Thread.CurrentPrincipal = value; }
        }
    }

    public class DatabaseConnectionException : Exception
    {
        public DatabaseConnectionException(SqlConnection connection, Exception innerException)
            : base(string.Format("Não foi possível abrir o banco de dados '{0}' no servidor '{1}': {2}",
                connection.Database, connection.DataSource, innerException.Message), innerException)
        {
        }
    }
}
