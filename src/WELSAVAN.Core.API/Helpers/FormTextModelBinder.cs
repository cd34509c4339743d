using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace WELSAVAN.Core.API.Helpers
{
    /// <summary>
    /// Binds a value given for an object-typed member outside a JSON body (such as a form's
    /// Parameters[0].Value) as its text; MVC's own binding leaves such a member empty.
    /// </summary>
    public class FormTextModelBinder : IModelBinder, IModelBinderProvider
    {
        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            return context.Metadata.ModelType == typeof(object) && context.BindingInfo.BindingSource != BindingSource.Body ? this : null;
        }

        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var value = bindingContext.ValueProvider.GetValue(bindingContext.ModelName);
            if (value != ValueProviderResult.None)
            {
                bindingContext.Result = ModelBindingResult.Success(value.FirstValue);
            }

            return Task.CompletedTask;
        }
    }
}
