/* Stand-in for Windows' kernel32 GetACP (the system's ANSI code page), for Mono through a dllmap:
   it reports the ANSI code page that Windows uses for the language of this process's locale. */
#include <stdlib.h>
#include <string.h>

static const char *locale_name(void)
{
	const char *names[] = { "LC_ALL", "LC_CTYPE", "LANG" };
	for (size_t i = 0; i < sizeof names / sizeof names[0]; i++)
	{
		const char *value = getenv(names[i]);
		if (value != NULL && value[0] != '\0')
			return value;
	}
	return "";
}

unsigned int GetACP(void)
{
	static const struct { const char *language; unsigned int codePage; } pages[] =
	{
		{ "ru", 1251 }, { "uk", 1251 }, { "be", 1251 }, { "bg", 1251 }, { "kk", 1251 }, { "sr", 1251 },
		{ "cs", 1250 }, { "pl", 1250 }, { "hu", 1250 }, { "sk", 1250 }, { "sl", 1250 }, { "hr", 1250 },
		{ "el", 1253 }, { "tr", 1254 }, { "he", 1255 }, { "ar", 1256 }, { "lt", 1257 }, { "lv", 1257 },
		{ "et", 1257 }, { "vi", 1258 }, { "th", 874 }, { "ja", 932 }, { "ko", 949 }
	};
	const char *name = locale_name();
	for (size_t i = 0; i < sizeof pages / sizeof pages[0]; i++)
	{
		if (strncmp(name, pages[i].language, 2) == 0 && (name[2] == '\0' || name[2] == '_' || name[2] == '.'))
			return pages[i].codePage;
	}
	return 1252;
}
