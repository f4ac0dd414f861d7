/*
 * Stand-in for the two Windows API calls of clsMain (kernel32 Sleep, User32 SendMessage),
 * which this machine lacks. Built as libUser32.so and loaded with LD_PRELOAD and LD_LIBRARY_PATH.
 * SendMessage hands the message to Mono's own message layer, XplatUI.SendMessage, on the window's
 * thread through Control.Invoke, and waits for the result, as Windows does across threads.
 * It calls Mono's embedding API, which the mono binary exports.
 */
#include <stdint.h>
#include <unistd.h>

extern void *mono_domain_get(void);
extern void *mono_get_corlib(void);
extern void *mono_get_object_class(void);
extern void *mono_get_intptr_class(void);
extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_class_get_type(void *klass);
extern void *mono_type_get_object(void *domain, void *type);
extern void *mono_method_get_object(void *domain, void *method, void *refclass);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_value_box(void *domain, void *klass, void *value);
extern void *mono_object_unbox(void *obj);
extern void *mono_array_new(void *domain, void *klass, uintptr_t n);
extern char *mono_array_addr_with_size(void *array, int size, uintptr_t idx);
extern void mono_gc_wbarrier_set_arrayref(void *array, void *slot_ptr, void *value);

#define FORMS "System.Windows.Forms"

int Sleep(int ms)
{
	usleep((useconds_t)ms * 1000);
	return 0;
}

int SendMessage(intptr_t hWnd, int msg, unsigned int wParam, unsigned int lParam)
{
	static void *pImage, *pSendMessage, *pCreateDelegate, *pFromHandle, *pInvoke;
	void *pDomain = mono_domain_get();
	intptr_t intWParam = wParam, intLParam = lParam;
	void *pArgs[2], *pValues[4], *pControl;
	int i;
	if (!pImage)
	{
		void *pControlClass;
		pImage = mono_image_loaded(FORMS);
		pControlClass = mono_class_from_name(pImage, FORMS, "Control");
		pSendMessage = mono_class_get_method_from_name(mono_class_from_name(pImage, FORMS, "XplatUI"), "SendMessage", 4);
		pCreateDelegate = mono_class_get_method_from_name(mono_class_from_name(mono_get_corlib(), "System", "Delegate"), "CreateDelegate", 2);
		pFromHandle = mono_class_get_method_from_name(pControlClass, "FromHandle", 1);
		pInvoke = mono_class_get_method_from_name(pControlClass, "Invoke", 2);
	}
	pValues[0] = mono_value_box(pDomain, mono_get_intptr_class(), &hWnd);
	pValues[1] = mono_value_box(pDomain, mono_class_from_name(pImage, FORMS, "Msg"), &msg);
	pValues[2] = mono_value_box(pDomain, mono_get_intptr_class(), &intWParam);
	pValues[3] = mono_value_box(pDomain, mono_get_intptr_class(), &intLParam);
	pArgs[1] = mono_array_new(pDomain, mono_get_object_class(), 4);
	for (i = 0; i < 4; i++)
	{
		mono_gc_wbarrier_set_arrayref(pArgs[1], mono_array_addr_with_size(pArgs[1], sizeof(void *), i), pValues[i]);
	}
	pArgs[0] = mono_type_get_object(pDomain, mono_class_get_type(mono_class_from_name(pImage, FORMS, "XplatUIX11/WndProcDelegate")));
	pValues[0] = mono_method_get_object(pDomain, pSendMessage, NULL);
	pArgs[0] = mono_runtime_invoke(pCreateDelegate, NULL, (void *[]){ pArgs[0], pValues[0] }, NULL);
	pControl = mono_runtime_invoke(pFromHandle, NULL, (void *[]){ &hWnd }, NULL);
	return (int)*(intptr_t *)mono_object_unbox(mono_runtime_invoke(pInvoke, pControl, pArgs, NULL));
}
