// Заменитель КОМПАС-3D: приложение (IApplication) с его документами и последней ошибкой.
// Документы — файлы .m3d .a3d .cdw .spw в собственном простом формате заменителя (JSON, см. DocumentData.cs).
// Вызовы из любых потоков допустимы: список документов защищён замком.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn
{
    public sealed class KompasApplication : IApplication, IApplicationServises
    {
        private readonly object _sync = new object();
        private readonly List<KompasDocument> _documents = new List<KompasDocument>();
        private KompasDocument _active;

        public KompasApplication()
        {
            Documents = new DocumentCollection(this);
        }

        /// <summary>Открыт, закрыт, активирован, сохранён или изменён документ (окно хоста обновляет список).</summary>
        public event EventHandler DocumentsChanged;

        public IDocuments Documents { get; }
        public IKompasError KompasError => Error;
        internal KompasErrorInfo Error { get; } = new KompasErrorInfo();
        public ksHideMessageEnum HideMessage { get; set; } = ksHideMessageEnum.ksShowMessage;
        /// <summary>Дескриптор главного окна; выставляет окно хоста.</summary>
        public long MainWindowHandle { get; set; }
        /// <summary>
        /// Returns the major version of this stub's own assembly. The real KOMPAS-3D property
        /// reports the build number of the installed program.
        /// </summary>
        public int BuildNumber => typeof(KompasApplication).Assembly.GetName().Version.Major;

        public IKompasDocument ActiveDocument
        {
            get { lock (_sync) return _active; }
        }

        /// <summary>Открытые документы (видимые и скрытые) в порядке открытия.</summary>
        public IList<KompasDocument> OpenDocuments
        {
            get { lock (_sync) return _documents.ToList(); }
        }

        public bool ReloadChangedObserverFiles()
        {
            foreach (var doc in OpenDocuments) doc.ForgetReferencedFiles();
            Notify();
            return true;
        }

        internal void SetError(int code, string description)
        {
            Error.Code = code;
            Error.Description = description;
        }

        internal KompasDocument Find(string fullPath)
        {
            lock (_sync)
                return _documents.FirstOrDefault(d => string.Equals(d.PathName, fullPath, StringComparison.OrdinalIgnoreCase));
        }

        internal void Add(KompasDocument doc)
        {
            lock (_sync)
            {
                _documents.Add(doc);
                if (doc.Visible) _active = doc;
            }
            Notify();
        }

        internal void Remove(KompasDocument doc)
        {
            lock (_sync)
            {
                _documents.Remove(doc);
                if (_active == doc) _active = _documents.LastOrDefault(d => d.Visible);
            }
            Notify();
        }

        internal void Activate(KompasDocument doc)
        {
            lock (_sync)
            {
                if (!_documents.Contains(doc) || !doc.Visible) return;
                _active = doc;
            }
            Notify();
        }

        internal bool IsActive(KompasDocument doc)
        {
            lock (_sync) return _active == doc;
        }

        internal void Notify()
        {
            DocumentsChanged?.Invoke(this, EventArgs.Empty);
        }

        private sealed class DocumentCollection : IDocuments
        {
            private readonly KompasApplication _app;

            public DocumentCollection(KompasApplication app)
            {
                _app = app;
            }

            public IKompasDocument Open(string PathName, bool Visible, bool ReadOnly)
            {
                string full;
                try { full = Path.GetFullPath(PathName); }
                catch (Exception ex)
                {
                    _app.SetError(1, "Неверный путь «" + PathName + "»: " + ex.Message);
                    return null;
                }
                var open = _app.Find(full);
                if (open != null)
                {
                    if (Visible && !open.Visible) open.Show();
                    return open;
                }
                var doc = KompasDocument.Load(_app, full, Visible, ReadOnly);
                if (doc != null) _app.Add(doc);
                return doc;
            }

            public IKompasDocument Add(DocumentTypeEnum Type, bool Visible)
            {
                var doc = KompasDocument.Create(_app, Type, Visible);
                _app.Add(doc);
                return doc;
            }

            public IEnumerator GetEnumerator()
            {
                return _app.OpenDocuments.GetEnumerator();
            }
        }
    }

    internal sealed class KompasErrorInfo : IKompasError
    {
        public int Code { get; set; }
        public string Description { get; set; } = "";

        public void Clear()
        {
            Code = 0;
            Description = "";
        }
    }
}
