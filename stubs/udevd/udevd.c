/*
 * A plain stand-in for udevd, which this machine does not run. It listens to the kernel's
 * uevents (NETLINK_KOBJECT_UEVENT, the kernel group 1) and passes each one on to libudev's
 * monitor group (the "udev" group 2), as udevd does after its rules: a 40-byte header that
 * libudev's receiver checks ("libudev", magic 0xfeedcafe in network order, the offset and length
 * of the properties, hashes of SUBSYSTEM and DEVTYPE for the receivers' socket filters), then the
 * kernel's KEY=VALUE properties. It runs no rules, names no nodes and adds no properties. Like
 * udevd's watch of block devices, a block device closed after a write (a partition table written,
 * mkfs) gets a "change" written to its sysfs uevent file, so that the kernel sends that event.
 * Build: gcc -o udevd udevd.c. Run as root (libudev takes messages from uid 0 only); it prints
 * one line ("ACTION@DEVPATH") per event passed on and runs until killed.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <linux/netlink.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <poll.h>
#include <sys/inotify.h>
#include <sys/socket.h>
#include <sys/uio.h>
#include <unistd.h>

struct monitor_header {
	char prefix[8];
	uint32_t magic, header_size, properties_off, properties_len;
	uint32_t subsystem_hash, devtype_hash, tag_bloom_hi, tag_bloom_lo;
};

/* MurmurHash2 (32 bits, seed 0) of a string: what the receivers' filters compare. */
static uint32_t hash(const char *text)
{
	const uint32_t m = 0x5bd1e995;
	const unsigned char *p = (const unsigned char *)text;
	size_t len = strlen(text);
	uint32_t h = (uint32_t)len;

	for (; len >= 4; len -= 4, p += 4) {
		uint32_t k = p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
		k *= m;
		k ^= k >> 24;
		k *= m;
		h = h * m ^ k;
	}
	switch (len) {
	case 3: h ^= p[2] << 16; /* fall through */
	case 2: h ^= p[1] << 8; /* fall through */
	case 1: h ^= p[0]; h *= m;
	}
	h ^= h >> 13;
	h *= m;
	return h ^ h >> 15;
}

int main(void)
{
	struct sockaddr_nl kernel = { .nl_family = AF_NETLINK, .nl_groups = 1 };
	struct sockaddr_nl monitors = { .nl_family = AF_NETLINK, .nl_groups = 2 };
	static char buf[8192];
	int fd = socket(AF_NETLINK, SOCK_RAW, NETLINK_KOBJECT_UEVENT);

	if (fd < 0 || bind(fd, (struct sockaddr *)&kernel, sizeof kernel) < 0) {
		perror("udevd");
		return 1;
	}
	/* /dev's files closed after a write; those that are block devices get a change event. */
	struct pollfd fds[2] = { { fd, POLLIN }, { inotify_init1(IN_NONBLOCK), POLLIN } };
	inotify_add_watch(fds[1].fd, "/dev", IN_CLOSE_WRITE);
	setvbuf(stdout, NULL, _IOLBF, 0);
	for (;;) {
		poll(fds, 2, -1);
		ssize_t len = fds[1].revents ? read(fds[1].fd, buf, sizeof buf) : 0;
		for (char *p = buf; p < buf + len; p += sizeof(struct inotify_event) + ((struct inotify_event *)p)->len) {
			char uevent[300];
			snprintf(uevent, sizeof uevent, "/sys/class/block/%s/uevent", ((struct inotify_event *)p)->name);
			int file = ((struct inotify_event *)p)->len ? open(uevent, O_WRONLY) : -1;
			if (file >= 0 && (write(file, "change", 6) < 0 || close(file) < 0))
				perror("udevd: change");
		}
		if (!fds[0].revents)
			continue;
		struct sockaddr_nl from;
		socklen_t fromlen = sizeof from;
		ssize_t n = recvfrom(fd, buf, sizeof buf - 1, MSG_DONTWAIT, (struct sockaddr *)&from, &fromlen);
		if (n <= 0 || from.nl_pid != 0)
			continue;
		buf[n] = 0;
		/* The kernel's message: "ACTION@DEVPATH", then KEY=VALUE strings, each ending in NUL. */
		size_t head = strlen(buf) + 1;
		if (head >= (size_t)n || !strchr(buf, '@'))
			continue;
		struct monitor_header h = { "libudev", htonl(0xfeedcafe), sizeof h, sizeof h, n - head };
		for (char *p = buf + head; p < buf + n; p += strlen(p) + 1) {
			if (!strncmp(p, "SUBSYSTEM=", 10))
				h.subsystem_hash = htonl(hash(p + 10));
			else if (!strncmp(p, "DEVTYPE=", 8))
				h.devtype_hash = htonl(hash(p + 8));
		}
		struct iovec iov[2] = { { &h, sizeof h }, { buf + head, n - head } };
		struct msghdr msg = { .msg_name = &monitors, .msg_namelen = sizeof monitors, .msg_iov = iov, .msg_iovlen = 2 };
		/* With no receiver in the group the kernel answers ECONNREFUSED: nothing is lost. */
		if (sendmsg(fd, &msg, 0) < 0 && errno != ECONNREFUSED)
			perror("udevd: sendmsg");
		else
			printf("%s\n", buf);
	}
}
