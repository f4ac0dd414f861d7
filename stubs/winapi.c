/*
 * Stand-in for the two Windows API calls of clsMain (kernel32 Sleep, User32 SendMessage),
 * which this machine lacks. Built as libUser32.so and loaded with LD_PRELOAD and LD_LIBRARY_PATH.
 * SendMessage hands the message to Mono's own message layer, XplatUI.SendMessage, through
 * Mono's embedding API (exported by the mono binary).
 */
#include <stdint.h>
#include <unistd.h>

extern void *mono_image_loaded(const char *name);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
extern void *mono_object_unbox(void *obj);

int Sleep(int ms)
{
	usleep((useconds_t)ms * 1000);
	return 0;
}

int SendMessage(intptr_t hWnd, int msg, unsigned int wParam, unsigned int lParam)
{
	static void *pMethod;
	intptr_t intWParam = wParam, intLParam = lParam;
	void *pArgs[] = { &hWnd, &msg, &intWParam, &intLParam };
	void *pResult;
	if (!pMethod)
	{
		void *pClass = mono_class_from_name(mono_image_loaded("System.Windows.Forms"), "System.Windows.Forms", "XplatUI");
		pMethod = mono_class_get_method_from_name(pClass, "SendMessage", 4);
	}
	pResult = mono_runtime_invoke(pMethod, NULL, pArgs, NULL);
	return pResult ? (int)*(intptr_t *)mono_object_unbox(pResult) : 0;
}
