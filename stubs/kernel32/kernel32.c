/* Stand-in for kernel32's GetPrivateProfileString (Windows only): reads the key of the
   named section from an ini file, or copies the default where the file, section or key
   is missing; returns the number of characters copied. */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
	char *e;
	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = '\0';
	return s;
}

unsigned int GetPrivateProfileString(const char *app, const char *key, const char *def,
	char *ret, unsigned int size, const char *file)
{
	char line[1024], *s, *eq;
	const char *value = def ? def : "";
	int in_section = 0;
	FILE *f = fopen(file, "r");

	if (f)
	{
		while (fgets(line, sizeof line, f))
		{
			s = trim(line);
			if (*s == '[')
			{
				s[strcspn(s, "]")] = '\0';
				in_section = strcasecmp(trim(s + 1), app) == 0;
			}
			else if (in_section && (eq = strchr(s, '=')) != NULL)
			{
				*eq = '\0';
				if (strcasecmp(trim(s), key) == 0)
				{
					value = trim(eq + 1);
					break;
				}
			}
		}
	}
	if (size > 0)
	{
		strncpy(ret, value, size - 1);
		ret[size - 1] = '\0';
	}
	if (f)
		fclose(f);
	return size > 0 ? strlen(ret) : 0;
}
