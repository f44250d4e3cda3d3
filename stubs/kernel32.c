/*
 * Linux stand-in for the kernel32.dll calls that ConPtyHost makes; it is not Windows. A pseudo
 * console is a pty with two relay threads, a process is a forked child held until ResumeThread,
 * and a job is the child's process group. Pipe ends are descriptors made and closed through
 * Mono's own MonoIO, because Mono's FileStream takes only descriptors that Mono registered.
 * Built by the README's command into stubs/libkernel32.so; stubs/mono.config maps kernel32.dll to it.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>
// Mono's embedding API, exported by the mono executable that loads this library.
void*mono_get_corlib(void);void*mono_class_from_name(void*image,const char*space,const char*name);void*mono_class_get_method_from_name(void*klass,const char*name,int count);void*mono_runtime_invoke(void*method,void*obj,void**params,void**exc);void*mono_object_unbox(void*obj);
// The layouts of the structs at the end of ConPtyHost.cs.
typedef struct{short x,y;}Coord;typedef struct{void*process,*thread;uint32_t pid,tid;}ProcessInfo;
typedef struct{uint32_t cb;void*reserved,*desktop,*title;uint32_t x,y,width,height,charsX,charsY,fill,flags;uint16_t show,reservedSize;void*reserved2,*stdin_,*stdout_,*stderr_;}Startup;typedef struct{Startup startup;void**attributes;}StartupEx;
typedef struct{int64_t processTime,jobTime;uint32_t flags;size_t minimum,maximum;uint32_t active;size_t affinity;uint32_t priority,scheduling;}BasicLimits;typedef struct{BasicLimits basic;uint64_t io[6];size_t processMemory,jobMemory,peakProcess,peakJob;}Limits;
// Handles below 65536 are pipe descriptors; the others point at one of these, told apart by kind.
enum{PROCESS='P',THREAD='T',JOB='J'};
typedef struct{int kind;pid_t pid;int done,status,killed;uint32_t code;}Process;
typedef struct{int kind,go;}Resume;
typedef struct{int kind;uint32_t flags;Process*process;}Job;
typedef struct{int master,slave;pthread_t output;}Console;
static int monoIO(const char*name,int count,void**params){void*method=mono_class_get_method_from_name(mono_class_from_name(mono_get_corlib(),"System.IO","MonoIO"),name,count);void*exc=NULL;void*ok=mono_runtime_invoke(method,NULL,params,&exc);return !exc&&*(uint8_t*)mono_object_unbox(ok);}
static int monoClose(intptr_t h){int error;void*params[]={&h,&error};return monoIO("Close",2,params);}
int CreatePipe(intptr_t*r,intptr_t*w,void*attributes,uint32_t size){int error;void*params[]={r,w,&error};return monoIO("CreatePipe",3,params);}
// Until the child has called setsid its group does not exist yet, so it is killed on its own.
static void killJob(Job*j){if(j->process&&kill(-j->process->pid,SIGKILL)<0)kill(j->process->pid,SIGKILL);}
int CloseHandle(void*h)
{
  if((uintptr_t)h<65536)return monoClose((intptr_t)h);
  int kind=*(int*)h;
  if(kind==THREAD&&((Resume*)h)->go>=0)close(((Resume*)h)->go); // the child sees no go byte and exits
  if(kind==JOB&&(((Job*)h)->flags&0x2000))killJob(h);
  free(h);return 1;
}
// Mono takes fd 0 as no valid handle and fd 1 only once its Console has opened it, so each is
// moved onto its end of a pipe that Mono made, and the other end is closed.
void*GetStdHandle(int kind)
{
  intptr_t r,w;if((kind!=-10&&kind!=-11)||!CreatePipe(&r,&w,NULL,0))return (void*)-1;
  if(kind==-10){dup2(0,(int)r);monoClose(w);return (void*)r;}
  dup2(1,(int)w);monoClose(r);return (void*)w;
}
static void*relay(void*fds){int*f=fds;char b[8192];ssize_t n;while((n=read(f[0],b,sizeof b))>0||(n<0&&errno==EINTR))for(ssize_t o=0;o<n;){ssize_t k=write(f[1],b+o,n-o);if(k<0&&errno!=EINTR)goto end;if(k>0)o+=k;}end:close(f[0]);close(f[1]);free(f);return NULL;}
static int* fds(int a,int b){int*f=malloc(2*sizeof(int));f[0]=a;f[1]=b;return f;}
// Each relay owns its two descriptors, duplicates of the pipe ends, as the program closes its own.
int CreatePseudoConsole(Coord size,void*input,void*output,uint32_t flags,Console**console)
{
  struct winsize ws={.ws_row=size.y,.ws_col=size.x};Console*c=calloc(1,sizeof *c);pthread_t in;
  if(openpty(&c->master,&c->slave,NULL,NULL,&ws)<0){free(c);return (int)0x80004005;}
  pthread_create(&in,NULL,relay,fds(dup((int)(intptr_t)input),dup(c->master)));pthread_detach(in);
  pthread_create(&c->output,NULL,relay,fds(c->master,dup((int)(intptr_t)output)));
  *console=c;return 0;
}
int ResizePseudoConsole(Console*c,Coord size){struct winsize ws={.ws_row=size.y,.ws_col=size.x};return ioctl(c->slave,TIOCSWINSZ,&ws)<0?(int)0x80004005:0;}
// With the last slave descriptor closed, the master yields what it still holds and then fails,
// so the output relay ends and closes the output pipe.
void ClosePseudoConsole(Console*c){close(c->slave);pthread_join(c->output,NULL);free(c);}
int InitializeProcThreadAttributeList(void**list,int count,uint32_t flags,size_t*size){if(!list){*size=sizeof(void*)*count;return 0;}memset(list,0,*size);return 1;}
int UpdateProcThreadAttribute(void**list,uint32_t flags,uintptr_t attribute,void*value,size_t size,void*previous,size_t*returned){if(attribute!=0x20016)return 0;list[0]=value;return 1;}
void DeleteProcThreadAttributeList(void**list){}
static char*utf8(const uint16_t*s)
{
  size_t n=0;while(s[n])n++;char*o=malloc(n*3+1),*p=o;
  for(size_t i=0;i<n;i++){uint32_t c=s[i];if(c>=0xD800&&c<0xDC00&&s[i+1]>=0xDC00&&s[i+1]<0xE000){c=0x10000+((c-0xD800)<<10)+(s[i+1]-0xDC00);i++;}
    if(c<0x80)*p++=c;else if(c<0x800){*p++=0xC0|c>>6;*p++=0x80|(c&63);}else if(c<0x10000){*p++=0xE0|c>>12;*p++=0x80|(c>>6&63);*p++=0x80|(c&63);}else{*p++=0xF0|c>>18;*p++=0x80|(c>>12&63);*p++=0x80|(c>>6&63);*p++=0x80|(c&63);}}
  *p=0;return o;
}
// Splits by the Windows rules that Quote writes for: 2n backslashes and a quote give n backslashes
// and toggle quoting, 2n+1 give n backslashes and a literal quote, other backslashes stay.
static char**split(char*s)
{
  char**argv=calloc(strlen(s)/2+2,sizeof(char*)),*o=s;int n=0;
  while(*s){
    while(*s==' '||*s=='\t')s++;if(!*s)break;argv[n++]=o;int quoted=0;
    while(*s&&(quoted||(*s!=' '&&*s!='\t'))){
      if(*s=='\\'){int k=0;while(*s=='\\'){k++;s++;}if(*s=='"'){for(int i=0;i<k/2;i++)*o++='\\';if(k%2)*o++=*s++;}else while(k--)*o++='\\';}
      else if(*s=='"'){quoted=!quoted;s++;}else *o++=*s++;
    }
    if(*s)s++;*o++=0;
  }
  return argv;
}
// The child is always started suspended: it waits for the go byte that ResumeThread writes.
int CreateProcess(const uint16_t*app,uint16_t*command,void*pa,void*ta,int inherit,uint32_t flags,void*environment,const uint16_t*cwd,StartupEx*startup,ProcessInfo*info)
{
  Console*c=startup->attributes?startup->attributes[0]:NULL;char*path=utf8(app),*dir=utf8(cwd),*line=utf8(command);char**argv=split(line);struct stat st;int go[2]={-1,-1};pid_t pid=-1;
  if(c&&stat(path,&st)==0&&S_ISREG(st.st_mode)&&access(path,X_OK)==0&&stat(dir,&st)==0&&S_ISDIR(st.st_mode)&&pipe(go)==0&&(pid=fork())==0){
    char b;sigset_t all;sigemptyset(&all);sigprocmask(SIG_SETMASK,&all,NULL);signal(SIGPIPE,SIG_DFL);
    setsid();ioctl(c->slave,TIOCSCTTY,0);dup2(c->slave,0);dup2(c->slave,1);dup2(c->slave,2);dup2(go[0],3);close_range(4,~0U,0);
    if(read(3,&b,1)==1){close(3);if(chdir(dir)==0)execv(path,argv);}
    _exit(127);
  }
  if(go[0]>=0)close(go[0]);free(path);free(dir);free(line);free(argv);
  if(pid<=0){if(go[1]>=0)close(go[1]);return 0;}
  Process*p=calloc(1,sizeof *p);p->kind=PROCESS;p->pid=pid;Resume*r=calloc(1,sizeof *r);r->kind=THREAD;r->go=go[1];
  info->process=p;info->thread=r;info->pid=info->tid=pid;return 1;
}
uint32_t ResumeThread(Resume*r){char b=1;if(r->go<0||write(r->go,&b,1)!=1)return UINT32_MAX;close(r->go);r->go=-1;return 1;}
void*CreateJobObject(void*attributes,const uint16_t*name){Job*j=calloc(1,sizeof *j);j->kind=JOB;return j;}
int SetInformationJobObject(Job*j,int type,Limits*info,uint32_t length){if(type!=9||length<sizeof(Limits))return 0;j->flags=info->basic.flags;return 1;}
int AssignProcessToJobObject(Job*j,Process*p){j->process=p;return 1;}
// The code becomes the exit code only of a process not yet waited for, as an ended one keeps its own.
static void ending(Process*p,uint32_t code){if(!p->done){p->code=code;p->killed=1;}}
int TerminateProcess(Process*p,uint32_t code){ending(p,code);return kill(p->pid,SIGKILL)==0;}
int TerminateJobObject(Job*j,uint32_t code){if(!j||!j->process)return 0;ending(j->process,code);killJob(j);return 1;}
uint32_t WaitForSingleObject(Process*p,uint32_t timeout){while(!p->done){if(waitpid(p->pid,&p->status,0)==p->pid)p->done=1;else if(errno!=EINTR)return UINT32_MAX;}return 0;}
int GetExitCodeProcess(Process*p,uint32_t*code){if(!p->done)return 0;*code=p->killed?p->code:WIFEXITED(p->status)?WEXITSTATUS(p->status):128+WTERMSIG(p->status);return 1;}
