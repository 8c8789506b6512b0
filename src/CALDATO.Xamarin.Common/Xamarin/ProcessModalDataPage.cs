using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace CALDATO.Xamarin.Common.Xamarin
{
    /// <summary>
    /// A form over Data: an Entry per public writable string property of T, and Submit and Cancel.
    /// Submit copies the filled-in entries to Data (an empty entry leaves its property as it was) and
    /// runs the callback while the page is busy.  When the callback took the page off the navigation,
    /// the page completes with the page pushed in its place (if that waits for completion, else null);
    /// when it succeeded (true, or Success) the page takes itself off and completes with null;
    /// otherwise the form stays.  Cancel takes the page off and completes with null.
    /// </summary>
    public class ProcessModalDataPage<T, R> : ContentPage, IWaitIndicator, ISetCallBackWithWaitForCompletion<T, R> where T : new()
    {
        readonly TaskCompletionSource<Page> _completion =
            new TaskCompletionSource<Page>(TaskCreationOptions.RunContinuationsAsynchronously);
        readonly PageBusyIndicator _waitIndicator;
        readonly List<(PropertyInfo Property, Entry Entry)> _fields = new List<(PropertyInfo, Entry)>();
        Func<Page, T, Task<R>> _callback;
        T _data;

        public ProcessModalDataPage()
        {
            _waitIndicator = new PageBusyIndicator(this);
            Data = new T();
        }

        public IBusy WaitIndicator => _waitIndicator;

        /// <summary>The values the form starts with and submits.</summary>
        public T Data
        {
            get => _data;
            set
            {
                _data = value;
                BuildForm();
            }
        }

        public void SetProcessModalDataCallback(Func<Page, T, Task<R>> callback) => _callback = callback;

        public Task<Page> WaitForCompletionAsync() => _completion.Task;

        void BuildForm()
        {
            _fields.Clear();
            var layout = new StackLayout();
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.PropertyType == typeof(string) && p.CanWrite && p.SetMethod.IsPublic);
            foreach (var property in properties)
            {
                var entry = new Entry { Placeholder = property.Name, Text = (string)property.GetValue(_data) };
                _fields.Add((property, entry));
                layout.Children.Add(entry);
            }
            var submit = new Button { Text = "Submit" };
            submit.Clicked += OnSubmit;
            var cancel = new Button { Text = "Cancel" };
            cancel.Clicked += OnCancel;
            layout.Children.Add(submit);
            layout.Children.Add(cancel);
            Content = layout;
        }

        async void OnSubmit(object sender, EventArgs e)
        {
            foreach (var (property, entry) in _fields)
            {
                if (!string.IsNullOrEmpty(entry.Text))
                    property.SetValue(_data, entry.Text);
            }
            var busyBefore = _waitIndicator.Count;
            _waitIndicator.PushDeferred(nameof(OnSubmit));
            var modalBefore = Navigation.ModalStack;
            try
            {
                object result = null;
                try
                {
                    result = _callback == null ? (object)true : await _callback(this, _data);
                }
                catch (Exception ex)
                {
                    await this.DisplayAlertOnMainThreadAsync(Title ?? "Error", ex.Message, "Ok");
                }

                if (!this.IsInNavigation())
                {
                    var top = Navigation.ModalStack.LastOrDefault();
                    _completion.TrySetResult(top is IWaitForCompletion<Page> && !modalBefore.Contains(top) ? top : null);
                }
                else if (result is true || result?.ToString() == "Success")
                {
                    await this.CloseAsync();
                    _completion.TrySetResult(null);
                }
            }
            finally
            {
                _waitIndicator.PopTo(busyBefore);
            }
        }

        async void OnCancel(object sender, EventArgs e)
        {
            await this.CloseAsync();
            _completion.TrySetResult(null);
        }
    }
}
