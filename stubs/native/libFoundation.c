/* Stand-in for macOS Foundation's NSUserName/NSFullUserName and the Darwin uname(): loaded with LD_PRELOAD by the
   launcher so that Mono's Environment.OSVersion reports a Darwin release. Not the real framework. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

const char *NSUserName(void)
{
    struct passwd *pw = getpwuid(getuid());
    return pw ? pw->pw_name : getenv("USER");
}

const char *NSFullUserName(void)
{
    return NSUserName();
}

/* release = STUB_DARWIN_RELEASE (default 23.6.0 = macOS 14) */
int uname(struct utsname *buf)
{
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    const char *release = getenv("STUB_DARWIN_RELEASE");
    int ret = real(buf);
    if (ret == 0) {
        strncpy(buf->release, release && *release ? release : "23.6.0", sizeof buf->release - 1);
        buf->release[sizeof buf->release - 1] = '\0';
    }
    return ret;
}
