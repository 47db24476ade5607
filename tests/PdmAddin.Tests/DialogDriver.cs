using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

// Окна WinForms под Mono живут в одном потоке интерфейса: тесты разных коллекций не идут одновременно.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdmAddin.Tests
{
    /// <summary>
    /// Отвечает на модальные окна (формы и MessageBox), которые показывает код, вызванный тестом
    /// в этом же потоке: на каждом Application.Idle ищет открытое окно и применяет к нему первое
    /// подходящее правило. Тексты всех показанных MessageBox собираются в <see cref="Messages"/>.
    /// </summary>
    public sealed class DialogDriver : IDisposable
    {
        /// <summary>
        /// This is a private field of Mono's MessageBoxForm. If it is absent the field is null,
        /// TextOf returns null, and message rules never match.
        /// </summary>
        private static readonly FieldInfo MessageText = typeof(MessageBox)
            .GetNestedTypes(BindingFlags.NonPublic).FirstOrDefault(t => t.Name == "MessageBoxForm")
            ?.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly List<KeyValuePair<Func<Form, bool>, Func<Form, bool>>> _rules =
            new List<KeyValuePair<Func<Form, bool>, Func<Form, bool>>>();
        /// <summary>
        /// Forms already answered, or being answered, are kept here so each one is handled only
        /// once.
        /// </summary>
        private readonly HashSet<Form> _handled = new HashSet<Form>();

        // Mono шлёт продолжения await окон (WindowsFormsSynchronizationContext) в поток, создавший его общий
        // скрытый элемент, — в поток первого теста с окнами; тест, ведущий окна, забирает этот элемент себе.
        private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext)
            .GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The context is captured when the driver is created and restored in Dispose.
        /// </summary>
        private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;

        public List<string> Messages { get; } = new List<string>();

        public DialogDriver()
        {
            // The control is created here so that its handle belongs to this test's thread, which
            // then receives the continuations.
            var invoker = new Control();
            invoker.CreateControl();
            InvokeControl?.SetValue(null, invoker);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Application.Idle += OnIdle;
        }

        public void Dispose()
        {
            Application.Idle -= OnIdle;
            SynchronizationContext.SetSynchronizationContext(_previousContext);
        }

        /// <summary>Окно типа <typeparamref name="T"/>: заполнить и закрыть (действие само ставит DialogResult или жмёт кнопку).</summary>
        public DialogDriver On<T>(Action<T> act) where T : Form
            => On<T>(f => { act(f); return true; });

        /// <summary>То же, но действие может вернуть false («окно ещё не готово»): тогда оно повторится на следующем Idle.</summary>
        public DialogDriver On<T>(Func<T, bool> act) where T : Form
        {
            // Rules are tried in the order they were added, and the first match wins.
            _rules.Add(new KeyValuePair<Func<Form, bool>, Func<Form, bool>>(f => f is T, f => act((T)f)));
            return this;
        }

        /// <summary>MessageBox, текст которого содержит <paramref name="contains"/>: ответить <paramref name="answer"/>.</summary>
        public DialogDriver OnMessage(string contains, DialogResult answer)
        {
            _rules.Add(new KeyValuePair<Func<Form, bool>, Func<Form, bool>>(
                f => TextOf(f)?.Contains(contains) == true, f => { f.DialogResult = answer; return true; }));
            return this;
        }

        private static string TextOf(Form f) => MessageText?.DeclaringType.IsInstanceOfType(f) == true
            ? (string)MessageText.GetValue(f) : null;

        private void OnIdle(object sender, EventArgs e)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                // Only visible modal windows are answered.
                if (!form.Visible || !form.Modal || _handled.Contains(form)) continue;
                string text = TextOf(form);
                var rule = _rules.FirstOrDefault(r => r.Key(form));
                if (rule.Value == null)
                {
                    // A form with no rule that is not a MessageBox is left open.
                    if (text == null) continue;
                    // MessageBox без правила закрывается как «OK», чтобы тест не завис.
                    form.DialogResult = DialogResult.OK;
                }
                else
                {
                    // На время правила окно помечено: окна, которые оно откроет, разбирает вложенный Idle.
                    _handled.Add(form);
                    // False means the window is not ready yet, so the mark is removed and it is
                    // retried on the next Idle.
                    if (!rule.Value(form))
                    {
                        _handled.Remove(form);
                        continue;
                    }
                }
                if (text != null) Messages.Add(text);
                _handled.Add(form);
                // Only one window is handled per Idle, since the rule may have opened or closed
                // others.
                return;
            }
        }
    }
}
