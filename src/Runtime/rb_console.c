
/* Runtime of the procedural JavaScript frontend, appended to every translation unit. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>

/* Writes text to standard output. */
static void rb_console_write_text(const char *text)
{
    fputs(text, stdout);
}

/* Writes a number as JavaScript's console.log does: the shortest of 15 to 17 digits that reads back the same. */
static void rb_console_write_number(double value)
{
    char text[32];
    if (isnan(value))
    {
        fputs("NaN", stdout);
        return;
    }
    if (isinf(value))
    {
        fputs(value < 0 ? "-Infinity" : "Infinity", stdout);
        return;
    }
    for (int precision = 15; precision <= 17; precision++)
    {
        snprintf(text, sizeof text, "%.*g", precision, value);
        if (strtod(text, NULL) == value)
        {
            break;
        }
    }
    fputs(text, stdout);
}

/* Ends the current output line. */
static void rb_console_newline(void)
{
    putchar('\n');
}

/* Reads one line of standard input without its line ending, cut to the capacity; returns 0 at end of input. */
static int rb_console_read_line(char *buffer, size_t capacity)
{
    size_t length = 0;
    int character = getchar();
    if (character == EOF)
    {
        return 0;
    }
    while (character != EOF && character != '\n')
    {
        if (length + 1 < capacity)
        {
            buffer[length++] = (char)character;
        }
        character = getchar();
    }
    if (length > 0 && buffer[length - 1] == '\r')
    {
        length--;
    }
    buffer[length] = '\0';
    return 1;
}
